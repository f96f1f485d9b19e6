/*
 * Wraps a cluster server; construction moves the server's pending errors into this model, leaving
 * the server's list empty.
 */
#region

using OrigoDB.Enterprise.Networking.Server;

#endregion

namespace OrigoDB.Enterprise.Web.Models
{
  public class IndexModel : NancyModel
  {
    public IClusterServer Server { get; set; }

    public IndexModel(IClusterServer server)
    {
      Server = server;
      
      //wire up host errors
      Errors.AddRange(Server.Errors);
      server.Errors.Clear();
    }
  }
}
