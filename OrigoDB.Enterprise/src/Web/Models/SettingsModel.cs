/*
 * Settings form model whose endpoints default to empty strings. IsModelValid checks only
 * ApiEndpoint: an empty value passes, and any exception thrown by Endpoint.Parse records "Endpoint
 * is malformed".
 */
using OrigoDB.Enterprise.Networking;

namespace OrigoDB.Enterprise.Web.Models
{
  public class SettingsModel : NancyModel
  {

    public SettingsModel()
    {
      AdminEndpoint = "";
      ApiEndpoint = "";
    }

    public string AdminEndpoint { get; set; }
    public string ApiEndpoint { get; set; }


    public bool IsModelValid()
    {
      try
      {
        if (!string.IsNullOrEmpty(ApiEndpoint))
          Endpoint.Parse(ApiEndpoint, null);
      }
      catch (System.Exception)
      {
        Errors.Add("Endpoint is malformed");
      }
      return !HasErrors;
    }
  }
}
