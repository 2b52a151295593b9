using System;
using System.IO;
using System.DirectoryServices;

namespace MAPI.NET.Mime
{
	/// <summary>
	/// To send the message over SMPT, the easiest way is to write the message to the pickup directory.
	/// If the smtp service is installed, the message will automatically be sent submitted for sending by smtp.
	/// Exchange will also pickup the message, so this will work with exchange too!
	/// </summary>
	public class SendMessage
	{


		public static void SendPickup(Message msg)
		{
			// Instance 1 is the first SMTP virtual server in the metabase.
			SendPickup(msg,1); // default smtp server is the first 1.
		}

        /// <summary>
        /// Send the message to the pickup directory used by SMTP and Exchange
        /// To find the pickup directory, an IIS metabase query is made.
        /// </summary>
		public static void SendPickup(Message msg, int smtpServer)
		{
            // The numeric suffix selects the SMTP virtual server instance whose settings are read.
            DirectoryEntry rootSvr = new DirectoryEntry("IIS://localhost/smtpsvc/"+smtpServer);

            string pickupDirectory="";

            try
            {
                if(rootSvr.Properties["pickupdirectory"]!=null && rootSvr.Properties["pickupdirectory"].Count>0)
                    pickupDirectory=rootSvr.Properties["pickupdirectory"][0].ToString();
            }
            finally
            {
                rootSvr.Dispose();
            }

            if (pickupDirectory != "")
            {
                //Send over smtp pickup directory
                DirectoryInfo di=new DirectoryInfo(pickupDirectory);
                // A GUID without dashes gives a 32-hex-character name, so separate sends get
                // distinct files in the shared folder.
                string fname=Guid.NewGuid().ToString().Replace("-","")+".eml";
                FileInfo fi= new FileInfo(di.FullName+@"\"+fname);
                // CreateText writes UTF-8 and replaces any file with the same name.
                StreamWriter sw=fi.CreateText();
                sw.Write(msg.ToString());
                sw.Close();
                return;
            }

            // Reached when the metabase entry has no pickupdirectory value or its first value is
            // empty.
            throw new System.Exception("Could not locate pickup directory");
        }
	}
}
