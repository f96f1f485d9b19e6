/*
 * Serves the admin web pages for first-run setup, logon and logoff, the license, the endpoint
 * settings and the root password. Each handler binds form fields to a model and checks it, then
 * either shows the view again with messages or errors or redirects. While no service store exists,
 * "/" and "/configuration" show the setup wizard. Posting the wizard makes AdminServer open the
 * store in the chosen directory, and the handler then saves a salted hash of the root password
 * there. The session Authed flag, ServiceStore and ServerConfiguration come from the WebModule
 * base, which reads them from the AdminServer singleton.
 */
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using OrigoDB.Enterprise.Configuration;
using OrigoDB.Enterprise.Networking.Server;
using OrigoDB.Enterprise.Web.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OrigoDB.Core.Utilities;
using OrigoDB.Enterprise.Networking;

namespace OrigoDB.Enterprise.Web
{
    public class AdminModule : WebModule
    {
        public AdminModule()
            : base("/")
        {
            // "/" and "/configuration" share their handlers, and both are paths that WebModule's
            // CheckConfiguration and CheckAuth let through before setup and before logon.
            Get["/"] = Index;
            Post["/"] = Configure;

            Get["/dashboard"] = DashBoard;

            Get["/configuration"] = Index;
            Post["/configuration"] = Configure;

            Get["/logon"] = LogOn;
            Post["/logon"] = LogOnPost;

            Get["/logoff"] = LogOff;
            Get["/license"] = _ => View["settings/license", new LicenseModel()];
            Post["/license"] = _ => SetLicense();
           
            Get["/settings"] = _ => GetSettings();
            Post["/settings"] = _ => SetSettings();

            Get["/password"] = _ => View["settings/password", new ChangePasswordModel()];
            Post["/password"] = _ => SetPassword();

        }

        private object SetLicense()
        {
            var model = this.Bind<LicenseModel>();
            // ReadLicenseFromRequest reports a bad license by adding a model error rather than by
            // throwing, so HasErrors is the only sign that license is null; the license is stored
            // only when no error was added.
            var license = ReadLicenseFromRequest(Request, model);
            if (!model.HasErrors)
            {
                model.Messages.Add("License saved.");
                ServiceStore.SetLicense(license);
                model.CurrentLicense = license;
            }

            return View["settings/license", model];

        }

        private object LogOff(dynamic o)
        {
            // With the session flag cleared, CheckAuth sends any later protected request to
            // /logon.
            Authed = false;
            return Response.AsRedirect("/");
        }


        private object SetSettings()
        {
            var model = this.Bind<SettingsModel>();
            if (!model.IsModelValid())
            {
                return View["settings/index", model];
            }

            // An empty API endpoint leaves the running API host as it is. Only ApiEndpoint is
            // applied here; the admin endpoint shown on the page is not changed by this handler.
            if (!string.IsNullOrEmpty(model.ApiEndpoint))
            {
                Endpoint endpoint = Endpoint.Parse(model.ApiEndpoint, null);
                try
                {
                    // UpdateApiSettings returns without doing anything when the endpoint equals
                    // the admin endpoint, so "Settings saved!" still appears. If the new endpoint
                    // cannot be bound, it restarts the API on the old host and port and throws,
                    // and that message is shown as an error instead.
                    AdminServer.Instance.UpdateApiSettings(endpoint);
                }
                catch (InvalidOperationException e)
                {
                    model.Errors.Add(e.Message);
                    return View["settings/index", model];
                }
            }

            model.Messages.Add("Settings saved!");

            return View["settings/index", model];
        }

        private object SetPassword()
        {
            var model = this.Bind<ChangePasswordModel>();
            if (!model.IsModelValid())
            {
                return this.View["settings/password", model];
            }

            // This replaces the root password with a new salted hash, which LogOnPost later checks
            // through ValidatePassword.
            string hash = HashUtility.CreateHashWithRandomSalt(model.Password, 8);
            ServiceStore.SetPassword("root", hash);

            return Response.AsRedirect("/");
        }

        private object GetSettings()
        {
            // Host and port are joined as "host:port", so ApiHost "localhost" and ApiPort "19696"
            // give "localhost:19696". When both values are null or empty the result is ":", which
            // the next lines turn into an empty field.
            var settings = new SettingsModel
            {
                AdminEndpoint = string.Format("{0}:{1}", ServerConfiguration.AdminHost, ServerConfiguration.AdminPort),
                ApiEndpoint = string.Format("{0}:{1}", ServerConfiguration.ApiHost, ServerConfiguration.ApiPort)
            };

            if (settings.AdminEndpoint == ":") settings.AdminEndpoint = string.Empty;
            if (settings.ApiEndpoint == ":") settings.ApiEndpoint = string.Empty;

            return View["settings/index", settings];
        }




        private object DashBoard(dynamic arg)
        {
            return this.View["index"];
        }
        object LogOnPost(dynamic arg)
        {
            string password = Request.Form.Password;
            bool validated = ServiceStore.ValidatePassword("root", password);

            if (validated)
            {
                Authed = true;
                string redirect = "/";
                // CheckAuth saves the path that was first asked for in Session["redirect"] before
                // it sends the user to /logon, so after a good logon the user goes back there;
                // without it the target is "/".
                if (Session["redirect"] != null)
                {
                    redirect = Session["redirect"].ToString();
                }
                return Response.AsRedirect(redirect);
            }

            // The view model is false after a failed attempt, while the first GET in LogOn passes
            // true.
            return this.View["logon", false];

        }



        private object LogOn(dynamic arg)
        {
            return this.View["logon", true];
        }

        /// <summary>
        /// The wizard is applied only while no service store exists; once setup is done, posting it
        /// again only redirects.
        /// </summary>
        private object Configure(dynamic arg)
        {
            StartupConfigurationModel model = this.Bind<StartupConfigurationModel>();

            if (!model.IsModelValid())
            {
                return this.View["wizard/configure", model];
            }

            if (ServiceStore == null)
            {
                // SetServiceStore saves the directory in the configuration and opens the embedded
                // store in its ".origo" subfolder, which also loads the databases configured
                // there. ServiceStore must be non-null before SetPassword on the next lines can
                // work.
                AdminServer.Instance.SetServiceStore(model.DefaultDataDirectory);
                string hash = HashUtility.CreateHashWithRandomSalt(model.Password, 8);
                ServiceStore.SetPassword("root", hash);
                // The user who ran setup is logged on, so the redirect from "/" to "/dashboard"
                // passes CheckAuth.
                Authed = true;
            }

            return Response.AsRedirect("/");

        }

        /// <summary>
        /// Pasted text is used only when no file was uploaded; otherwise the first uploaded file is
        /// read line by line. Any exception is turned into the "invalid" model error, and null is
        /// returned.
        /// </summary>
        private License ReadLicenseFromRequest(Request request, NancyModel model)
        {
            License license = null;
            try
            {
                string liceseText = request.Form.licensetext;
                // With no file and no text the else branch runs, and First() on the empty file
                // list throws, so an empty form also ends as the invalid-license error.
                if (request.Files.Count() == 0 && !string.IsNullOrEmpty(liceseText))
                {
                    license = License.FromLines(liceseText.Split('\n'));
                }
                else
                {
                    var list = new List<string>();
                    using (var reader = new StreamReader(request.Files.First().Value))
                    {
                        while (!reader.EndOfStream)
                        {
                            list.Add(reader.ReadLine());
                        }
                    }
                    license = License.FromLines(list.ToArray());
                }

            }
            catch (Exception)
            {
                model.Errors.Add("The provided license is invalid.");
            }
            return license;
        }



        dynamic Index(dynamic arg)
        {
            if (ServiceStore == null)
            {
                var model = new StartupConfigurationModel();
                // A data directory is suggested only when one is configured and has no ".origo"
                // folder yet.
                if (DefaultDataDirectory != null && !Directory.Exists(Path.Combine(DefaultDataDirectory, ".origo")))
                {
                    model.DefaultDataDirectory = DefaultDataDirectory;
                }
                return this.View["wizard/configure", model];
            }
            else
            {
                // Once configured, "/" and "/configuration" go to the dashboard.
                return Response.AsRedirect("/dashboard");
            }
        }
    }
}
