/*
 * Initial setup form model. IsModelValid checks the data directory through
 * IoTools.CheckDirectoryAccess. It then applies ChangePasswordModel's rules to the two password
 * fields and copies that model's errors, so every problem is reported at once.
 */
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Tools;


namespace OrigoDB.Enterprise.Web.Models
{
  public class StartupConfigurationModel : NancyModel
  {
    public string DefaultDataDirectory { get; set; }
    public string Password { get; set; }
    public string PasswordCopy { get; set; }

    public bool IsModelValid()
    {
      string error;
      if (!IoTools.CheckDirectoryAccess(DefaultDataDirectory, out error, false))
        Errors.Add(error);


      var model = new ChangePasswordModel()
        {
          Password = this.Password,
          PasswordCopy = this.PasswordCopy
        };
      if (!model.IsModelValid())
        Errors.AddRange(model.Errors);

      return !HasErrors;
    }
  }
}
