/*
 * Base for the web view models: error and message lists start empty for each instance. HasErrors
 * and HasMessages report whether these lists are non-empty. Subclass validators append to Errors.
 */
using System.Collections.Generic;

namespace OrigoDB.Enterprise.Web.Models
{
    public class NancyModel
    {
        public bool HasErrors { get { return Errors.Count > 0; } }

        public bool HasMessages { get { return Messages.Count > 0; } }

        private List<string> _errors = new List<string>();
        public List<string> Errors { get { return _errors; } set { _errors = value; } }

        private List<string> _messages = new List<string>();
        public List<string> Messages { get { return _messages; } set { _messages = value; } }


    }
}
