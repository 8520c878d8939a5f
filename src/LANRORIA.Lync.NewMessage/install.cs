using System;
using System.Reflection;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Extensibility;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace LANRORIA.Lync.NewMessage
{
    class install
    {
        public static void Install(string sCWEName, string sCWEGuid, string sTargetUri, string sEstosMetaDirContext)
        {
            string currLocation = Assembly.GetExecutingAssembly().Location;
            currLocation = currLocation.Substring(0, currLocation.LastIndexOf(System.IO.Path.DirectorySeparatorChar));

            String strkeyFxRoot = @"SOFTWARE\Microsoft\Communicator\ContextConversations";

            string strCWEOutlookName = sCWEName;
            string strCWEOutlookGUID = sCWEGuid;
            string strCWEInstanceID = System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
            string strCWENumberFormat = "Add " + sCWEName;
            string strCWEDialable = "SendKeys::me";

            string strGuide = strkeyFxRoot + @"\" + strCWEOutlookGUID;
            RegistryKey cwekey = Registry.LocalMachine.OpenSubKey(@"" + strGuide, true);
            if (cwekey == null)
            {
                cwekey = Registry.LocalMachine.CreateSubKey(@"" + strGuide);
            }

            RegistryKey cwekeyone = cwekey.CreateSubKey("ContextData");
            cwekeyone.SetValue("SenderDisplayName", strCWEOutlookName);
            cwekeyone.SetValue("InitMessage", "New " + strCWEOutlookName);
            cwekeyone.SetValue("DialableString", strCWEDialable);
            cwekeyone.SetValue("ContextData", "");

            RegistryKey cwekeytwo = cwekey.CreateSubKey("Delivery");
            cwekeytwo.SetValue("DeliveryMode", "ZeroFootprint");
            cwekeytwo.SetValue("CLSIDZeroFootprinterImplementingIZeroFootprintConversationAddIn", "687C4B7C-50EF-45B3-A71E-58A6616229A7");
            cwekeytwo.SetValue("FriendlyName", strCWEOutlookName);
            cwekeytwo.SetValue("CompanyName", "LANRORIA");
            cwekeytwo.SetValue("Description", "A plugin for " + strCWEOutlookName);
            cwekeytwo.SetValue("PluginId", strCWEOutlookGUID);

            RegistryKey cwekeythree = cwekey.CreateSubKey("Instance");
            RegistryKey cwekeyfour = cwekeythree.CreateSubKey(@"" + strCWEInstanceID);
            cwekeyfour.SetValue("ImageSmall", currLocation + @"\" + sCWEName + ".ico");
            cwekeyfour.SetValue("Title", "Register > " + strCWEOutlookName);
            cwekeyfour.SetValue("NumberFormat", strCWENumberFormat);
            cwekeyfour.SetValue("MediaTypes", "");
            cwekeyfour.SetValue("MenuLocationType", "ContactContextMenu");
            cwekeyfour.SetValue("LabelFormat", "Send " + strCWEOutlookName);
            cwekeyfour.SetValue("ContextData", "");

            cwekeyfour.SetValue("Program", "LANRORIA.Lync.NewMessage.exe");
            cwekeyfour.SetValue("Folder", currLocation);
            cwekeyfour.SetValue("Parameters", "/userUri \"%1\" /contactUris \"%2\" /messageType \"" + sCWEName + "\"" + (String.IsNullOrWhiteSpace(sTargetUri) == false ? " /targetUri \"" + sTargetUri + "\"" : "") + (String.IsNullOrWhiteSpace(sEstosMetaDirContext) == false ? " /estosMetaDirContext \"" + sEstosMetaDirContext + "\"" : ""));
        }

        public static void Uninstall(string sCWEGuid)
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Communicator\ContextConversations\" + sCWEGuid);
        }
    }
}
