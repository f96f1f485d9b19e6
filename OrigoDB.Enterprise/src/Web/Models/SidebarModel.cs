/*
 * Sidebar view model carrying a list of configuration strings set by the caller.
 */
#region

using System.Collections.Generic;
using OrigoDB.Enterprise.Configuration;

#endregion

namespace OrigoDB.Enterprise.Web.Models
{
  public class SidebarModel : NancyModel
  {
      public List<string> AvailableConfigs { get; set; }
  }
}
