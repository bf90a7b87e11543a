using System;

namespace Welronix.Remote.Google.AndroidEMM {
  /// <summary>
  /// A Android EMM Exception
  /// </summary>
  /// <seealso cref="System.Exception" />
  public class AndroidEMMException : Exception {

    /// <summary>
    /// Gets or sets the EMM error.
    /// </summary>
    /// <value>
    /// The EMM error.
    /// </value>
    public AndroidEMMError Error { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this instance has an EMM error.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance has EMM error otherwise <c>false</c>.
    /// </value>
    public bool HasEMMError { get { return (Error != null); } }

    /// <summary>
    /// error must not be null, because its Message becomes the exception message.
    /// </summary>
    public AndroidEMMException(AndroidEMMError error) : base(error.Message) {
      Error = error;
    }
    public AndroidEMMException(string message) : base(message) {
      Error = null;
    }
    /// <summary>
    /// The inner exception is kept and Error stays null, so HasEMMError is false.
    /// </summary>
    public AndroidEMMException(Exception ex) : base(ex.Message, ex) {
    }
  }
}
