/*
 * Serves the single index page for every request outside /api, /dist, /scripts and /documentation
 * by rewriting its path, choosing the debug page per the UseDebugConfiguration setting and a
 * /responsive copy for paths under /responsive.
 */
using System;
using System.Configuration;

namespace Galnelor.ValneLix
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            bool useDebug;
            // A missing or unparsable setting leaves useDebug false, so the release page is used.
            bool.TryParse(ConfigurationManager.AppSettings["UseDebugConfiguration"], out useDebug);

            string absolutePath = Request.Url.AbsolutePath;
            string rewritePath = "";

            if(!(absolutePath.ToLower().StartsWith("/api") || absolutePath.ToLower().StartsWith("/dist") || absolutePath.ToLower().StartsWith("/scripts") || absolutePath.ToLower().StartsWith("/documentation")))
            {
                rewritePath = useDebug ? "/index-debug.html" : "/index.html";

                if(absolutePath.ToLower().StartsWith("/responsive"))
                {
                    rewritePath = "/responsive" + rewritePath;
                }
            }

            // Excluded paths keep rewritePath empty and pass through unchanged.
            if(rewritePath != "")
            {
                System.Web.HttpContext.Current.RewritePath(rewritePath);
            }
        }
    }
}
