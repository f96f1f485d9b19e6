/*
 * Log-on form model holding a user name and password as strings.
 */
namespace OrigoDB.Enterprise.Web.Models
{
    public class LogOnModel : NancyModel
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
