using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Welronix.Remote.Google.AndroidEMM {
  /// <summary>
  /// 
  /// This error object is returned by the Google EMM when it fails to process a request.
  /// {
  /// "error": {
  ///     "code": 403,
  ///     "message": "Forbidden",
  ///     "errors": [
  ///       {
  ///         "domain": "global",
  ///         "reason": "forbidden",
  ///         "message": "Forbidden",
  ///         "locationType": "header",
  ///         "location": "Authorization"
  ///       }
  ///     ]
  ///   }
  ///}
  /// </summary>
  public class AndroidEMMError {
    /// <summary>
    /// Gets or sets the error message.
    /// </summary>
    /// <value>
    /// The message.
    /// </value>
    public string Message { get; private set; }
    /// <summary>
    /// Gets or sets the HTTP status code.
    /// </summary>
    /// <value>
    /// The status code.
    /// </value>
    public HttpStatusCode StatusCode { get; private set; }
    /// <summary>
    /// Gets or sets the errors.
    /// </summary>
    /// <value>
    /// The errors.
    /// </value>
    public Error[] Errors { get; private set; }
    /// <summary>
    /// Gets or sets the first error.
    /// By convention, the first error it the reson for everything else.
    /// </summary>
    /// <value>
    /// The first error.
    /// </value>
    public Error FirstError {
      get {
        Error firstError = null;
        // Returns null when the reply had no errors array or an empty one.
        if (Errors != null && Errors.Length > 0) {
          firstError = Errors[0];
        }
        return (firstError);
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AndroidEMMError"/> class.
    /// </summary>
    private AndroidEMMError() {
      Message = "";
      Errors = null;
      // Unused marks that no code was read from the reply.
      StatusCode = HttpStatusCode.Unused;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AndroidEMMError"/> class.
    /// </summary>
    /// <param name="json">The json error document.</param>
    public AndroidEMMError(string json) : this() {
      // Any parse failure keeps the defaults: an empty message, null Errors and an Unused status.
      try {
        // Create a JSON object from the Android EMM error
        JToken jToken = JObject.Parse(json)["error"];
        if (jToken != null && jToken is JObject) {
          JObject jObject = jToken as JObject;
          // Try to cast the status code to a HTTP status code
          HttpStatusCode statusCode;
          // The code is read as a string. Enum.TryParse accepts numeric text, so "403" becomes
          // HttpStatusCode.Forbidden, and it also accepts numbers the enum does not name. Text it
          // cannot parse leaves StatusCode as Unused.
          if ((jToken = jObject["code"]) != null && Enum.TryParse<System.Net.HttpStatusCode>((string)jToken, out statusCode)) {
            StatusCode = statusCode;
          }
          // Fetch the message
          if ((jToken = jObject["message"]) != null) {
            Message = (string)jToken;
          }
          // Check for an error array
          if ((jToken = jObject["errors"]) != null && jToken is JArray) {
            JArray jsonErrors = (JArray)jToken;
            List<Error> errors = new List<Error>();
            // Each element is cast to JObject. A non-object element throws, the catch below
            // swallows it, and Errors stays null even if message and code were read.
            foreach (JObject error in jsonErrors) {
              errors.Add(new Error(error));
            }
            Errors = errors.ToArray();
          }
        }
      } catch (Exception) {
      }
    }

    /// <summary>
    /// This error can be returned in one or more error object in an array.
    /// </summary>
    public class Error {
      /// <summary>
      /// Any field missing from the object stays null.
      /// </summary>
      protected internal Error(JObject jObject) {
        JToken jToken;
        if((jToken = jObject["domain"]) != null){
          Domain = (string)jToken;
        }
        if((jToken = jObject["reason"]) != null){
          Reason = (string)jToken;
        }
        if((jToken = jObject["message"]) != null){
          Message = (string)jToken;
        }
        if((jToken = jObject["locationType"]) != null){
          LocationType = (string)jToken;
        }
        if((jToken = jObject["location"]) != null){
          Location = (string)jToken;
        }
      }
      /// <summary>
      /// Gets or sets the domain.
      /// </summary>
      /// <value>
      /// The domain.
      /// </value>
      public string Domain { get; private set; }
      /// <summary>
      /// Gets or sets the reason.
      /// </summary>
      /// <value>
      /// The reason.
      /// </value>
      public string Reason { get; private set; }
      /// <summary>
      /// Gets or sets the message.
      /// </summary>
      /// <value>
      /// The message.
      /// </value>
      public string Message { get; private set; }
      /// <summary>
      /// Gets or sets the type of the location.
      /// </summary>
      /// <value>
      /// The type of the location.
      /// </value>
      public string LocationType { get; private set; }
      /// <summary>
      /// Gets or sets the location.
      /// </summary>
      /// <value>
      /// The location.
      /// </value>
      public string Location { get; private set; }
    }
  }
}
