/*
 * Form model for a path taken relative to the admin server's default data directory. IsModelValid
 * checks that combined directory through IoTools.CheckDirectoryAccess and records any error. The
 * constructor taking a description chains to the default one, so SubmitText stays "Attach".
 */
using System.IO;
using OrigoDB.Enterprise.Tools;

namespace OrigoDB.Enterprise.Web.Models
{
  public class PathSelectorModel : NancyModel
  {
    public PathSelectorModel() : base()
    {
      SubmitText = "Attach";
      Path = "";
      Description = "";
    }

    public string Path { get; set; }
    public string Description { get; set; }
    public string SubmitText { get; set; }

    public PathSelectorModel(string description) : this()
    {
      Description = description;
      Path = "";
    }

    public bool IsModelValid()
    {
      string error;
      // Example: directory "D:\data" and Path "db1" give "D:\data\db1"; a rooted Path replaces the
      // directory entirely.
      bool okay = IoTools.CheckDirectoryAccess(System.IO.Path.Combine(AdminServer.Instance.Configuration.DefaultDataDirectory, Path), out error, true);
      if (!okay)
        Errors.Add(error);
      return !HasErrors;
    } 
  
  }
}
