/*
 * License page model; the constructor reads the current license from AdminServer.Instance.
 */
using OrigoDB.Enterprise.Configuration;

namespace OrigoDB.Enterprise.Web.Models
{
  public class LicenseModel : NancyModel
  {
    public LicenseModel()
    {
      CurrentLicense = AdminServer.Instance.License;
    }

    public License CurrentLicense { get; set; }

    public string LicenseText { get; set; }

  }
}
