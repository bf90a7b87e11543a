namespace Welronix.SyncML
{
	/// <summary>
	/// A SyncML Package handler, waiting for requests to handle
	/// </summary>
	public abstract class SyncMLDeviceMessage
	{
		/// <summary>
		/// This message has been sent and is awaiting a response (Return true if the spm should wait for response)
		/// </summary>
		/// <param name="responsePackage">The response (Which you add SyncMLCommands to - not Hdr or Body)</param>
		public abstract bool OnSyncMLRequest(SyncMLPackage responsePackage);

		/// <summary>
		/// This message has received the first response and should handle the fact that more might be coming
		/// </summary>
		/// <param name="requestPackage">The original request</param>
		/// <param name="responsePackage">The response</param>
		public abstract bool OnSyncMLResponse(SyncMLPackage requestPackage, SyncMLPackage responsePackage);

		/// <summary>
		/// True is the state of handling the messages from the device match the 
		/// state of the device (i.e. we're waiting for Add to be finished or waiting 
		/// for another request)
		/// </summary>
		public abstract bool WaitingForResponse { get; protected set; }
	}
}
