/*
 * Plain data holder for the server create or edit form: a DbConfiguration with data directories
 * and selectable type and configuration lists.
 */
#region

using System.Collections.Generic;
using OrigoDB.Enterprise.Configuration;

#endregion

namespace OrigoDB.Enterprise.Web.Models
{
  public class CreateServerModel : NancyModel
  {
    public bool Editing { get; set; }
    public DbConfiguration Config { get; set; }
    public string DefaultDataDirectory { get; set; }
    public List<string> AvailableTypes { get; set; }
    public List<string> AvailableConfigurations { get; set; }
    public string TempFolder { get; set; }
  }
}
