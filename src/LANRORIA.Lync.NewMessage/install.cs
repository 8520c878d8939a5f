/*
 * Registers or removes a contact context-menu entry for the Lync client by writing or deleting
 * registry keys under HKLM SOFTWARE\Microsoft\Communicator\ContextConversations, one key per GUID
 * passed in. Install writes ContextData, Delivery and Instance subkeys; the Instance entry names
 * this program and its folder and stores the command line that Main parses. Uninstall deletes one
 * GUID's whole key tree.
 */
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
            // The directory of the running assembly: for C:\Apps\Tool\LANRORIA.Lync.NewMessage.exe
            // this gives C:\Apps\Tool, which is used as Folder and as the icon's location.
            string currLocation = Assembly.GetExecutingAssembly().Location;
            currLocation = currLocation.Substring(0, currLocation.LastIndexOf(System.IO.Path.DirectorySeparatorChar));

            String strkeyFxRoot = @"SOFTWARE\Microsoft\Communicator\ContextConversations";

            // The Instance subkey is named with the current managed thread id as text.
            string strCWEInstanceID = System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
            string strCWENumberFormat = "Add " + sCWEName;
            string strCWEDialable = "SendKeys::me";

            string strCWEKeyPath = strkeyFxRoot + @"\" + sCWEGuid;
            // An existing key is opened writable and reused, so reinstalling overwrites its
            // values. CreateSubKey below likewise opens subkeys that already exist.
            RegistryKey cwekey = Registry.LocalMachine.OpenSubKey(strCWEKeyPath, true);
            if (cwekey == null)
            {
                cwekey = Registry.LocalMachine.CreateSubKey(strCWEKeyPath);
            }

            RegistryKey cwekeyContextData = cwekey.CreateSubKey("ContextData");
            cwekeyContextData.SetValue("SenderDisplayName", sCWEName);
            cwekeyContextData.SetValue("InitMessage", "New " + sCWEName);
            cwekeyContextData.SetValue("DialableString", strCWEDialable);
            cwekeyContextData.SetValue("ContextData", "");

            RegistryKey cwekeyDelivery = cwekey.CreateSubKey("Delivery");
            cwekeyDelivery.SetValue("DeliveryMode", "ZeroFootprint");
            cwekeyDelivery.SetValue("CLSIDZeroFootprinterImplementingIZeroFootprintConversationAddIn", "687C4B7C-50EF-45B3-A71E-58A6616229A7");
            cwekeyDelivery.SetValue("FriendlyName", sCWEName);
            cwekeyDelivery.SetValue("CompanyName", "LANRORIA");
            cwekeyDelivery.SetValue("Description", "A plugin for " + sCWEName);
            cwekeyDelivery.SetValue("PluginId", sCWEGuid);

            RegistryKey cwekeyInstance = cwekey.CreateSubKey("Instance");
            RegistryKey cwekeyInstanceId = cwekeyInstance.CreateSubKey(strCWEInstanceID);
            // Expects an icon named after the message type next to the program, for example
            // Fax.ico.
            cwekeyInstanceId.SetValue("ImageSmall", currLocation + @"\" + sCWEName + ".ico");
            cwekeyInstanceId.SetValue("Title", "Register > " + sCWEName);
            cwekeyInstanceId.SetValue("NumberFormat", strCWENumberFormat);
            cwekeyInstanceId.SetValue("MediaTypes", "");
            cwekeyInstanceId.SetValue("MenuLocationType", "ContactContextMenu");
            cwekeyInstanceId.SetValue("LabelFormat", "Send " + sCWEName);
            cwekeyInstanceId.SetValue("ContextData", "");

            cwekeyInstanceId.SetValue("Program", "LANRORIA.Lync.NewMessage.exe");
            cwekeyInstanceId.SetValue("Folder", currLocation);
            cwekeyInstanceId.SetValue("Parameters", "/userUri \"%1\" /contactUris \"%2\" /messageType \"" + sCWEName + "\"" + (String.IsNullOrWhiteSpace(sTargetUri) == false ? " /targetUri \"" + sTargetUri + "\"" : "") + (String.IsNullOrWhiteSpace(sEstosMetaDirContext) == false ? " /estosMetaDirContext \"" + sEstosMetaDirContext + "\"" : ""));
        }

        public static void Uninstall(string sCWEGuid)
        {
            // Removes the GUID's key with all its subkeys; DeleteSubKeyTree throws if that key
            // does not exist.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Communicator\ContextConversations\" + sCWEGuid);
        }
    }
}
