using System;
using System.Web;
using System.Web.SessionState;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Data.SqlClient;

using LandaLin.Core;
using LandaLin.Core.Utility;
using LandaLin.Core.Logger;

namespace Server
{
	/// <summary>
	/// Summary description for Global.
	/// </summary>
	public class Global : System.Web.HttpApplication
	{
		protected void Application_Start(Object sender, EventArgs e)
		{
			if (!EventLog.SourceExists("Vellevan Server, Version 0.1.0"))
			{
				EventLog.CreateEventSource("Vellevan Server, Version 0.1.0", "Application");
			}

			// The .pilot file path is stored in web.config "pilotFilePath" app setting.
			Pilot.Initialize(System.Configuration.ConfigurationManager.AppSettings["pilotFilePath"], "LandaLin.Server.Web", false);

			// Magick.NET's native library carries its own GLib: under Mono it must load before GDI+ (libgdiplus) does.
			ImageMagick.MagickNET.Initialize();
		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{
		}

		protected void Application_End(Object sender, EventArgs e)
		{
		}
	}
}
