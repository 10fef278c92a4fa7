/*
 * Carries a network or server error as a code, a message and optional extra info, along with the
 * JSON error object they come from. One constructor builds that object from strings. The other
 * reads the fields out of a received object.
 */
using System;

/// <summary>
/// Exception data, for the attached error object returned with the error.
/// </summary>
public class NetworkException:Exception 
{
   public NetworkException (string code, string message, string additionalInfo = null) 
   {
      // Builds {"error":{"code","message","info"}}, the same shape the JSON constructor reads;
      // "info" is added only when non-empty.
      ErrorObj = new JSONObject();
      ErrorObj.AddField("error", new JSONObject());
      ErrorObj["error"].AddField("code", code);
      ErrorObj["error"].AddField("message", message);
      if (!string.IsNullOrEmpty(additionalInfo))
         ErrorObj["error"].AddField("info", additionalInfo);
      Code = code;
      Message = message;
      AdditionalInfo = additionalInfo;
      }

   public NetworkException (JSONObject obj) 
   {
      ErrorObj = obj;
      // A null argument is replaced with an empty object so the lookups below still run.
      if (obj == null)
         ErrorObj = new JSONObject();
      JSONObject err = ErrorObj.Get("error", JSONObject.nullJO);
      // A plain string error gets the fixed code "Network Error". Otherwise a missing code is
      // derived from "event": an event of "login" gives "login Error", and no event gives "Unknown
      // Error".
      if (err.IsString) {
         Code = "Network Error";
         Message = err.str;
         AdditionalInfo = string.Empty;
         } else {
         Code = err.Get("code", ErrorObj.Get("event", "Unknown") + " Error");
         Message = err.Get("message", "Unknown Message");
         AdditionalInfo = err.Get("info", string.Empty);
         }
      }

   public string Code { get; set; }
   public string Message { get; set; }
   public string AdditionalInfo { get; set; }
   public JSONObject ErrorObj { get; set; }

   public override string ToString ()
   {
      return Code + " -> " + Message + "\n" + AdditionalInfo;
   }
}
