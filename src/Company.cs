/*
 * Describes one customer by its code: the constructor derives the base URLs requests go to, Import
 * fills the display name from server data, and Logo maps the code to a bundled image path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace RenlaRel
{
    public class Company
    {
        public string Name;
        public string Code;

        public string DomainHome;
        public string DomainApp;

        /// <summary>
        /// Code "lab" uses a fixed staging base; any other code becomes a path segment under the
        /// ServiceUrl app setting, e.g. "abc" gives ServiceUrl + "/abc", and DomainApp is that plus
        /// "/hr".
        /// </summary>
        public Company(string code)
        {
            this.Code = code;

            if (code == "lab")
            {
                this.DomainHome = "https://staging.example/home_co";
            }
            else
            {
                this.DomainHome = ConfigurationManager.AppSettings["ServiceUrl"] + "/" + code;
            }

            this.DomainApp = this.DomainHome+"/hr";
        }

        /// <summary>
        /// Throws if the "name" key is absent or holds a value that is not a string.
        /// </summary>
        public void Import(Dictionary<string, object> data)
        {
            Name = (string)data["name"];
        }

        /// <summary>
        /// Returns a local file path, not a URL; codes not listed here get the default image.
        /// </summary>
        public string Logo
        { 
            get 
            {
                string resourcesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
                switch (this.Code)
                {
                    case "tpn":
                    case "ntp":
                        return Path.Combine(resourcesDir, "httpdoc\\asset\\logo-eldarix.png");
                    case "prilevel":
                        return Path.Combine(resourcesDir, "httpdoc\\asset\\Logo_PRILEVEL_xanh.png");
                    default:
                        return Path.Combine(resourcesDir, "httpdoc\\asset\\LorraTix.png");
                }
            }
        }
    }
}
