/*
 * Works as a command-line helper for the Lync client that either registers or removes a contact
 * context-menu entry, or sends a fax, SMS or other context message for the contacts it is given.
 * Main parses the switches into the static g_ fields. It then looks up phone numbers and a display
 * name in Active Directory, then the MetaDir LDAP server, then tel: URIs on the command line, and
 * finally the Lync contact; the later steps run only while the value they fill is still empty.
 * Last, it either starts fqsend.exe with the number or opens a Lync conversation through
 * Automation. Conversation starts are asynchronous, so Main blocks on g_wait until
 * BeginConversationCallBack has opened the extensibility window and signals it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Extensibility;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.DirectoryServices;

namespace LANRORIA.Lync.NewMessage
{
    /// <summary>
    /// All state lives in static fields, so the Lync callback threads can read g_sMessageType and
    /// release g_wait without any object being passed to them.
    /// </summary>
    class NewMessageProgram
    {
        /// <summary>
        /// Starts unsignalled. Main blocks on it after each BeginStartConversation, and
        /// BeginConversationCallBack sets it once the extensibility window has opened or failed,
        /// which keeps the process alive while Lync is still working. Because it is auto-reset,
        /// each Set releases exactly one WaitOne.
        /// </summary>
        static AutoResetEvent g_wait = new AutoResetEvent(false);
        static string g_sMessageType = null;
        static string g_sTargetUri = null;
        /// <summary>
        /// Filled by /contactUris with normalized sip: or tel: URIs. Every lookup step walks all of
        /// them, while the weather branch reads only the first entry.
        /// </summary>
        static List<string> g_lstContactUris = new List<string>();
        static string g_sUserUri = null;
        /// <summary>
        /// Host name of the MetaDir LDAP server. The MetaDir step runs only when this is set and
        /// the domain search found no number.
        /// </summary>
        static string g_sEstosMetaDir = null;
        /// <summary>
        /// Port and context of the MetaDir server; the defaults 712 and DC=meta are filled in only
        /// when the MetaDir step runs.
        /// </summary>
        static string g_sEstosMetaDirPort = null;
        static string g_sEstosMetaDirContext = null;
        /// <summary>
        /// When set, this attribute replaces the mobile or fax attribute that the message type
        /// would choose, and it is added to the attributes loaded from both directories.
        /// </summary>
        static string g_sSearchField = null;
        static bool g_bInline = false;
        static bool g_bInstall = false;
        static bool g_bUninstall = false;
        /// <summary>
        /// Set by BeginConversationCallBack from EndStartConversation and passed as the state of
        /// the extensibility-window call.
        /// </summary>
        static ConversationWindow g_cWindow = null;
        /// <summary>
        /// Context application ids, used both as ContextApplicationId and for opening and flashing
        /// the extensibility window. The message type picks one: fax, sms, omgstate, and any other
        /// value falls through to the weather id.
        /// </summary>
        const string CWE_WEATHER_APPID = "{F03CFCE7-4AFC-45ED-B8BD-5AF96633577C}";
        const string CWE_FAX_APPID = "{FFBCC811-076C-4E50-AE5D-F55DAC0309C4}";
        const string CWE_SMS_APPID = "{F5BCC811-076C-4E50-AE5D-F55DAC0309C4}";
        const string CWE_OMG_APPID = "{F390BDA7-F735-4116-B226-1A51FE81766F}";

        /// <summary>
        /// The Windows Forms OpenFileDialog in the inline fax path requires a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Without arguments nothing is done, and the early exit is recorded only through
            // Trace.
            if (args == null || args.Length == 0)
            {
                Trace.WriteLine("Args is empty");
                return;
            }

            Trace.WriteLine(Environment.CommandLine);

            for (int i = 0; i < args.Length; i++)
            {
                string sArg = args[i];

                Trace.WriteLine(sArg);

                // A switch is handled when a following argument exists to serve as its value, or
                // when it is one of the flag switches that take no value. Values are not skipped,
                // so each value is also tested as a switch name and falls to default. Example: for
                // the final pair /messageType Fax, i=0 stores Fax; at i=1 the test fails because
                // nothing follows and Fax is not a flag.
                if (i + 1 < args.Length || sArg == "/inline" || sArg == "/install" || sArg == "/uninstall" || sArg == "/help" || sArg == "/?")
                {
                    switch (sArg)
                    {
                        case "/userUri":
                            g_sUserUri = args[i + 1];
                            break;
                        case "/contactUris":
                            {
                                // Splitting on '=', '<', '>' and ',' and dropping empty pieces
                                // breaks the value into tokens. Only tokens holding both sip: and
                                // @, or holding tel:, are kept; any other token is dropped.
                                string[] sContactUris = args[i + 1].Split(new char[] { '=', '<', '>', ',' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int j = 0; j < sContactUris.Length; j++)
                                {
                                    string sUri = sContactUris[j];
                                    if (sUri.Contains("@") && sUri.Contains("sip:"))
                                    {
                                        if (sUri.Contains(";"))
                                        {
                                            g_lstContactUris.Add(sUri.Substring(0, sUri.IndexOf(";")));
                                        }
                                        else
                                        {
                                            g_lstContactUris.Add(sUri);
                                        }
                                    }
                                    else if (sUri.Contains("tel:"))
                                    {
                                        if (sUri.Contains("@"))
                                        {
                                            g_lstContactUris.Add(sUri.Substring(0, sUri.IndexOf("@")));
                                        }
                                        else if (sUri.Contains(";"))
                                        {
                                            g_lstContactUris.Add(sUri.Substring(0, sUri.IndexOf(";")));
                                        }
                                        else
                                        {
                                            g_lstContactUris.Add(sUri);
                                        }
                                    }
                                }
                            }
                            break;
                        case "/targetUri":
                            g_sTargetUri = args[i + 1];
                            break;
                        case "/messageType":
                            g_sMessageType = args[i + 1];
                            break;
                        case "/estosMetaDir":
                            g_sEstosMetaDir = args[i + 1];
                            break;
                        case "/estosMetaDirPort":
                            g_sEstosMetaDirPort = args[i + 1];
                            break;
                        case "/estosMetaDirContext":
                            g_sEstosMetaDirContext = args[i + 1];
                            break;
                        case "/searchField":
                            g_sSearchField = args[i + 1];
                            break;
                        case "/inline":
                            g_bInline = true;
                            break;
                        case "/install":
                            g_bInstall = true;
                            break;
                        case "/uninstall":
                            g_bUninstall = true;
                            break;
                        case "/help":
                        case "/?":
                            // Help is printed to the console and ends the run before install,
                            // uninstall or sending.
                            Console.WriteLine("Register Contextmenu: /install /messageType Fax /targetUri sip:bot@company.lan");
                            Console.WriteLine("Remove Contextmenu: /uninstall /messageType Fax");
                            Console.WriteLine("----------");
                            Console.WriteLine("/install: register contextmenu (Lync restart required)");
                            Console.WriteLine("/uninstall: remove contextmenu (Lync restart required)");
                            Console.WriteLine("/inline: message sending via Lync contextual window extension, not external application");
                            Console.WriteLine("/messageType: what type of message to send (e.g. Fax/SMS)");
                            Console.WriteLine("/userUri: user (sender) sip address ");
                            Console.WriteLine("/contactUris: address(es) where to send message to");
                            Console.WriteLine("/targetUri: sip address of service bot (for /inline only)");
                            Console.WriteLine("/estosMetaDir: address/name of the ESTOS MetaDirectory server (standard: <none> lookup in AD)");
                            Console.WriteLine("/estosMetaDirPort: TCP/IP Port of the ESTOS MetaDir server (standard: 712)");
                            Console.WriteLine("/estosMetaDirContext: lookup context in ESTOS MetaDir server (standard: dc=meta)");
                            Console.WriteLine("/searchField: overwrite standard lookup field for address resolution (e.g. facsimileTelephoneNumber, mobile)");
                            return;
                        default:
                            break;
                    }
                }
            }

            // Install and uninstall end the run right after the registry work. Only the message
            // types sms and fax, compared case-insensitively, are handled; any other value returns
            // without changes. The /targetUri and /estosMetaDirContext values are written into the
            // stored command line.
            if (g_bInstall)
            {
                if (string.Compare(g_sMessageType, "sms", true) == 0)
                {
                    // Each GUID names the registry key for its message type, and Uninstall must be
                    // given the same one to remove it.
                    install.Install("SMS", "{8D5511B6-0C42-4AA0-B7AE-1387DE735D14}", g_sTargetUri, g_sEstosMetaDirContext);
                }
                else if (string.Compare(g_sMessageType, "fax", true) == 0)
                {
                    install.Install("Fax", "{72914687-C28A-480C-8915-969596D19498}", g_sTargetUri, g_sEstosMetaDirContext);
                }
                return;
            }

            if (g_bUninstall)
            {
                if (string.Compare(g_sMessageType, "sms", true) == 0)
                {
                    install.Uninstall("{8D5511B6-0C42-4AA0-B7AE-1387DE735D14}");
                }
                else if (string.Compare(g_sMessageType, "fax", true) == 0)
                {
                    install.Uninstall("{72914687-C28A-480C-8915-969596D19498}");
                }
                return;
            }

            // Sending requires at least one contact that survived parsing, a message type and a
            // sender URI.
            if (g_lstContactUris.Count == 0 || string.IsNullOrWhiteSpace(g_sMessageType) || string.IsNullOrWhiteSpace(g_sUserUri))
                return;

            try
            {
                // sContactPhone collects the numbers of all contacts joined by ';', while
                // sContactName holds a single name.
                string sContactPhone = "";
                string sContactName = "";

                List<string> inviteeList = new List<string>();
                // The only invitee is the service target from /targetUri; the contacts reach the
                // conversation only through the resolved number or location text.
                inviteeList.Add(g_sTargetUri);

                Dictionary<AutomationModalitySettings, object> myContextObjects = new Dictionary<AutomationModalitySettings, object>();
                // Rich-text support is requested for every conversation started below.
                myContextObjects.Add(AutomationModalitySettings.SupportsRichText, true);

                try
                {
                    //Search FAX/SMS in Active Directory
                    try
                    {
                        Trace.WriteLine("try finding contact numbers in active directory");
                        foreach (string sContactUri in g_lstContactUris)
                        {
                            string filter = "";
                            if (sContactUri.Contains(":"))
                            {
                                filter = string.Format("(&(|(objectClass=user)(objectClass=contact))(|(msRTCSIP-Line=*{0}*)(msRTCSIP-PrimaryUserAddress=*{0}*)(telephoneNumber={0})(mail={0})))", EscapeLdapFilterValue(sContactUri.Substring(sContactUri.IndexOf(":") + 1)));
                            }
                            else
                            {
                                filter = string.Format("(&(|(objectClass=user)(objectClass=contact))(|(msRTCSIP-Line=*{0}*)(msRTCSIP-PrimaryUserAddress=*{0}*)(telephoneNumber={0})(mail={0})))", EscapeLdapFilterValue(sContactUri));
                            }
                            // Searches the current domain with a 2-second client timeout. It loads
                            // displayName, mobile and facsimileTelephoneNumber, plus /searchField
                            // when one is given.
                            SearchResultCollection adresultCollection = FindADObjects(filter, 2, String.IsNullOrWhiteSpace(g_sSearchField) == false ? new string[] { "displayName", "mobile", "facsimileTelephoneNumber", g_sSearchField } : new string[] { "displayName", "mobile", "facsimileTelephoneNumber" });

                            foreach (SearchResult result in adresultCollection)
                            {
                                if (string.IsNullOrWhiteSpace(g_sSearchField) == false)
                                    Trace.WriteLine("result.Properties.Contains(\"" + g_sSearchField + "\")" + result.Properties.Contains(g_sSearchField));
                                Trace.WriteLine("result.Properties.Contains(\"displayName\")" + result.Properties.Contains("displayName"));
                                Trace.WriteLine("result.Properties.Contains(\"mobile\")" + result.Properties.Contains("mobile"));
                                Trace.WriteLine("result.Properties.Contains(\"facsimileTelephoneNumber\")" + result.Properties.Contains("facsimileTelephoneNumber"));

                                // The attribute read is /searchField when set, else mobile for sms
                                // and facsimileTelephoneNumber for anything else. Every value of
                                // every matching entry is appended, so two hits with one fax
                                // number each give +4930;+4940.
                                if (result.Properties[String.IsNullOrWhiteSpace(g_sSearchField) == false ? g_sSearchField : string.Compare(g_sMessageType, "sms", true) == 0 ? "mobile" : "facsimileTelephoneNumber"].Count > 0)
                                {
                                    foreach (object searchPropertyValue in result.Properties[String.IsNullOrWhiteSpace(g_sSearchField) == false ? g_sSearchField : string.Compare(g_sMessageType, "sms", true) == 0 ? "mobile" : "facsimileTelephoneNumber"])
                                    {
                                        Trace.WriteLine(String.IsNullOrWhiteSpace(g_sSearchField) == false ? g_sSearchField + " " + searchPropertyValue.GetType() + " " + searchPropertyValue : string.Compare(g_sMessageType, "sms", true) == 0 ? "mobile" : "facsimileTelephoneNumber");
                                        if (searchPropertyValue is String)
                                        {
                                            String sSearchPropertyValueString = searchPropertyValue as String;
                                            if (String.IsNullOrWhiteSpace(sContactPhone))
                                            {
                                                sContactPhone = sSearchPropertyValueString;
                                            }
                                            else
                                            {
                                                sContactPhone += ";" + sSearchPropertyValueString;
                                            }
                                        }
                                        else if (searchPropertyValue is byte[])
                                        {
                                            // Binary attribute values are decoded with the
                                            // system's default ANSI code page.
                                            String sSearchPropertyValueString = Encoding.Default.GetString(searchPropertyValue as byte[]);
                                            if (String.IsNullOrWhiteSpace(sContactPhone))
                                            {
                                                sContactPhone = sSearchPropertyValueString;
                                            }
                                            else
                                            {
                                                sContactPhone += ";" + sSearchPropertyValueString;
                                            }
                                        }
                                    }
                                }

                                // The first non-blank displayName of an entry is taken. A later
                                // entry or contact overwrites it, so the last match wins.
                                if (result.Properties["displayName"].Count > 0)
                                {
                                    foreach (object searchPropertyValue in result.Properties["displayName"])
                                    {
                                        Trace.WriteLine("displayName " + searchPropertyValue.GetType() + " " + searchPropertyValue);
                                        if (searchPropertyValue is String)
                                        {
                                            String sSearchPropertyValueString = searchPropertyValue as String;
                                            if (!String.IsNullOrWhiteSpace(sSearchPropertyValueString))
                                            {
                                                sContactName = sSearchPropertyValueString;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            Trace.WriteLine("found contact numbers: " + sContactPhone);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }

                    //Search FAX/SMS in ESTOS MetaDir
                    try
                    {
                        String sLdapFilter = "";
                        // The MetaDir server is queried only when the domain search produced no
                        // number and /estosMetaDir names a server.
                        if (String.IsNullOrWhiteSpace(sContactPhone) && !String.IsNullOrWhiteSpace(g_sEstosMetaDir))
                        {
                            Trace.WriteLine("try finding contact numbers in metadirectory");
                            if (string.IsNullOrWhiteSpace(g_sEstosMetaDirContext))
                            {
                                g_sEstosMetaDirContext = "DC=meta";
                            }
                            if (string.IsNullOrWhiteSpace(g_sEstosMetaDirPort))
                            {
                                g_sEstosMetaDirPort = "712";
                            }

                            foreach (string sContactUri in g_lstContactUris)
                            {
                                String sFilter = null;
                                if (String.IsNullOrWhiteSpace(sLdapFilter))
                                {
                                    // The part after the first ':' is matched. Without a colon,
                                    // IndexOf returns -1 and the whole value is used, so
                                    // tel:+4930123 is searched as +4930123 and +4930123 stays as
                                    // it is. displayName is wildcard-matched; the other attributes
                                    // must match exactly.
                                    sFilter = string.Format("(&(|(displayName=*{0}*)(telephoneNumber={0})(telephoneNumberCompanyMain={0})(mail={0})))", EscapeLdapFilterValue(sContactUri.Substring(sContactUri.IndexOf(":") + 1)));
                                }
                                else
                                {
                                    sFilter = string.Format(sLdapFilter, EscapeLdapFilterValue(sContactUri));
                                }

                                DirectoryEntry de = new DirectoryEntry(string.Format("LDAP://{0}:{1}/{2}", g_sEstosMetaDir, g_sEstosMetaDirPort, g_sEstosMetaDirContext));
                                de.AuthenticationType = AuthenticationTypes.ServerBind | AuthenticationTypes.FastBind;

                                int timeout = 20;
                                string[] propertiesToLoad = String.IsNullOrWhiteSpace(g_sSearchField) == false ? new string[] { "displayName", "mobile", "facsimileTelephoneNumber", g_sSearchField } : new string[] { "displayName", "mobile", "facsimileTelephoneNumber" };
                                try
                                {
                                    // Uses a 20-second client timeout. A null return means the
                                    // search threw and the error was only traced, so this contact
                                    // adds nothing.
                                    SearchResultCollection ldapResultCollection = FindLdapObjects(de, sFilter, timeout, propertiesToLoad, 20);
                                    if (ldapResultCollection != null)
                                    {
                                        foreach (SearchResult result in ldapResultCollection)
                                        {
                                            if (string.IsNullOrWhiteSpace(g_sSearchField) == false)
                                                Trace.WriteLine("result.Properties.Contains(\"" + g_sSearchField + "\")" + result.Properties.Contains(g_sSearchField));
                                            Trace.WriteLine("result.Properties.Contains(\"displayName\")" + result.Properties.Contains("displayName"));
                                            Trace.WriteLine("result.Properties.Contains(\"mobile\")" + result.Properties.Contains("mobile"));
                                            Trace.WriteLine("result.Properties.Contains(\"facsimileTelephoneNumber\")" + result.Properties.Contains("facsimileTelephoneNumber"));
                                            // Same attribute choice and ';'-joining as in the
                                            // domain search above.
                                            if (result.Properties[String.IsNullOrWhiteSpace(g_sSearchField) == false ? g_sSearchField : string.Compare(g_sMessageType, "sms", true) == 0 ? "mobile" : "facsimileTelephoneNumber"].Count > 0)
                                            {
                                                foreach (object searchPropertyValue in result.Properties[String.IsNullOrWhiteSpace(g_sSearchField) == false ? g_sSearchField : string.Compare(g_sMessageType, "sms", true) == 0 ? "mobile" : "facsimileTelephoneNumber"])
                                                {
                                                    Trace.WriteLine(String.IsNullOrWhiteSpace(g_sSearchField) == false ? g_sSearchField + " " + searchPropertyValue.GetType() + " " + searchPropertyValue : string.Compare(g_sMessageType, "sms", true) == 0 ? "mobile" : "facsimileTelephoneNumber");
                                                    if (searchPropertyValue is String)
                                                    {
                                                        String sSearchPropertyValueString = searchPropertyValue as String;
                                                        if (String.IsNullOrWhiteSpace(sContactPhone))
                                                        {
                                                            sContactPhone = sSearchPropertyValueString;
                                                        }
                                                        else
                                                        {
                                                            sContactPhone += ";" + sSearchPropertyValueString;
                                                        }
                                                    }
                                                    else if (searchPropertyValue is byte[])
                                                    {
                                                        String sSearchPropertyValueString = Encoding.Default.GetString(searchPropertyValue as byte[]);
                                                        if (String.IsNullOrWhiteSpace(sContactPhone))
                                                        {
                                                            sContactPhone = sSearchPropertyValueString;
                                                        }
                                                        else
                                                        {
                                                            sContactPhone += ";" + sSearchPropertyValueString;
                                                        }
                                                    }
                                                }
                                            }

                                            // As in the domain search, the first non-blank name
                                            // per entry is taken and a later match overwrites it.
                                            if (result.Properties["displayName"].Count > 0)
                                            {
                                                foreach (object searchPropertyValue in result.Properties["displayName"])
                                                {
                                                    Trace.WriteLine("displayName " + searchPropertyValue.GetType() + " " + searchPropertyValue);
                                                    if (searchPropertyValue is String)
                                                    {
                                                        String sSearchPropertyValueString = searchPropertyValue as String;
                                                        if (!String.IsNullOrWhiteSpace(sSearchPropertyValueString))
                                                        {
                                                            sContactName = sSearchPropertyValueString;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (DirectoryServicesCOMException ex)
                                {
                                    // A failure for one contact is traced, and the loop carries on
                                    // with the next contact.
                                    Trace.WriteLine(ex.Message);
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine(ex.Message);
                                }
                            }

                            Trace.WriteLine("found contact numbers: " + sContactPhone);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }

                    //Search Fax/SMS in commandline
                    if (string.IsNullOrWhiteSpace(sContactPhone))
                    {
                        // Last number source: tel: contacts from the command line are used as
                        // given, minus the scheme, so tel:+4930123 gives +4930123. sip: contacts
                        // add nothing here.
                        Trace.WriteLine("try finding contact numbers in commandline");
                        foreach (string sContactUri in g_lstContactUris)
                        {
                            if (sContactUri.Contains("tel:"))
                            {
                                if (String.IsNullOrWhiteSpace(sContactPhone))
                                {
                                    sContactPhone = sContactUri.Substring(sContactUri.IndexOf(":") + 1);
                                }
                                else
                                {
                                    sContactPhone += ";" + sContactUri.Substring(sContactUri.IndexOf(":") + 1);
                                }
                            }
                        }
                        Trace.WriteLine("found contact numbers: " + sContactPhone);

                    }

                    //Search DisplayName in Outlook
                    if (string.IsNullOrWhiteSpace(sContactName))
                    {
                        try
                        {
                            Trace.WriteLine("try finding contact name in outlook address book");
                            // Connects to the running Lync client. If that or any later call
                            // fails, the exception is traced and the name and number stay as found
                            // so far.
                            LyncClient client = LyncClient.GetClient();
                            client.ContactManager.CreateSubscription();

                            foreach (string sContactUri in g_lstContactUris)
                            {
                                // Called with the normalized URI, tel: ones included.
                                Contact contact = client.ContactManager.GetContactByUri(sContactUri);

                                List<ContactInformationType> contactInformationTypeList = new List<ContactInformationType>();
                                contactInformationTypeList.Add(ContactInformationType.DisplayName);
                                contactInformationTypeList.Add(ContactInformationType.PresenceStatus);
                                contactInformationTypeList.Add(ContactInformationType.ContactEndpoints);
                                foreach (var contactInformation in contact.GetContactInformation(contactInformationTypeList))
                                {
                                    // Mobile endpoints are read only for sms and only while no
                                    // number has been found, so they fill the gap left by the
                                    // directory and command-line steps. Endpoint URIs lose their
                                    // scheme like the others.
                                    if (contactInformation.Key == ContactInformationType.ContactEndpoints
                                        && String.Compare(g_sMessageType, "sms", true) == 0
                                        && String.IsNullOrWhiteSpace(sContactPhone))
                                    {
                                        // The endpoint value arrives as an object; it is cast to
                                        // List<object> and each item to ContactEndpoint.
                                        foreach (ContactEndpoint endpoint in (List<object>)contactInformation.Value)
                                        {
                                            if (endpoint.Type == ContactEndpointType.Mobile)
                                            {
                                                if (String.IsNullOrWhiteSpace(sContactPhone))
                                                {
                                                    sContactPhone = endpoint.Uri.Substring(endpoint.Uri.IndexOf(":") + 1);
                                                }
                                                else
                                                {
                                                    sContactPhone += ";" + endpoint.Uri.Substring(endpoint.Uri.IndexOf(":") + 1);
                                                }
                                            }
                                        }
                                        Trace.WriteLine("found contact numbers: " + sContactPhone);
                                    }
                                    if (contactInformation.Key == ContactInformationType.DisplayName)
                                    {
                                        // Each contact's display name overwrites the previous one,
                                        // so with several contacts the last name is kept; a value
                                        // that is not a string gives null.
                                        sContactName = (contactInformation.Value as String);
                                    }
                                }
                            }
                            Trace.WriteLine("found contact name: " + sContactName);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }

                // Dispatch by message type, compared case-insensitively: fax and sms go inline
                // through Lync or out through fqsend.exe, omgstate always goes through Lync, and
                // any other type is treated as weather.
                if (string.Compare(g_sMessageType, "fax", true) == 0)
                {
                    if (g_bInline)
                    {
                        Automation lyncautomation = LyncClient.GetAutomation();
                        // The number list travels as the first instant message prefixed with
                        // number:, for example number:+4930;+4940. SendFirstContextMessage leaves
                        // this key alone because it adds only keys that are missing.
                        myContextObjects.Add(AutomationModalitySettings.FirstInstantMessage, "number:" + sContactPhone);

                        try
                        {
                            // The path of a chosen file becomes the context data of a ContextChat
                            // conversation. Cancelling the dialog still starts an instant-message
                            // conversation for the fax application, just without a file.
                            OpenFileDialog openDialog = new OpenFileDialog();
                            openDialog.CheckFileExists = true;
                            openDialog.CheckPathExists = true;
                            openDialog.Filter = "Portable Document Format-Dateien (*.pdf)|*.pdf|Richtext-Format-Dateien (*.rtf)|*.rtf|Text-Dateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*";
                            openDialog.FilterIndex = 1;
                            openDialog.Multiselect = false;
                            openDialog.RestoreDirectory = true;
                            if (openDialog.ShowDialog() == DialogResult.OK)
                            {
                                myContextObjects.Add(AutomationModalitySettings.ContextApplicationId, CWE_FAX_APPID);
                                myContextObjects.Add(AutomationModalitySettings.ContextApplicationData, openDialog.FileName);
                                lyncautomation.BeginStartConversation(AutomationModalities.ContextChat, inviteeList, myContextObjects, new AsyncCallback(BeginConversationCallBack), lyncautomation);
                                // Blocks until BeginConversationCallBack has opened the window and
                                // set g_wait.
                                g_wait.WaitOne();
                            }
                            else
                            {
                                SendFirstContextMessage(CWE_FAX_APPID, null, inviteeList, lyncautomation, myContextObjects);
                            }
                            // The inline path returns here, so fqsend.exe is not started as well.
                            return;
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.Message);
                            return;
                        }
                    }

                    // Outside /inline, the number and name go to fqsend.exe. Double quotes are
                    // stripped from both so each stays inside its quoted argument, for example
                    // /calledPartyNumber "FAX:+4930;+4940" /calledPartyName "Name".
                    string sCommandFax = "/calledPartyNumber \"FAX:" + sContactPhone.Replace("\"", "") + "\"";
                    if (!string.IsNullOrWhiteSpace(sContactName))
                    {
                        sCommandFax += " /calledPartyName \"" + sContactName.Replace("\"", "") + "\"";
                    }

                    Process.Start("fqsend.exe", sCommandFax);
                }
                else if (string.Compare(g_sMessageType, "sms", true) == 0)
                {
                    if (g_bInline)
                    {
                        Automation lyncautomation = LyncClient.GetAutomation();
                        myContextObjects.Add(AutomationModalitySettings.FirstInstantMessage, "number:" + sContactPhone);

                        // \r\r is offered as the first text. FirstInstantMessage already holds the
                        // number, so only InitialMessage receives it.
                        SendFirstContextMessage(CWE_SMS_APPID, "\r\r", inviteeList, lyncautomation, myContextObjects);
                        return;
                    }

                    string sCommandSms = "/calledPartyNumber \"SMS:" + sContactPhone.Replace("\"", "") + "\"";
                    if (!string.IsNullOrWhiteSpace(sContactName))
                    {
                        sCommandSms += " /calledPartyName \"" + sContactName.Replace("\"", "") + "\"";
                    }

                    Process.Start("fqsend.exe", sCommandSms);
                }
                else if (String.Compare(g_sMessageType, "omgstate", true) == 0)
                {
                    // This type always goes through Lync, and the resolved number and name are not
                    // part of its message.
                    Automation lyncautomation = LyncClient.GetAutomation();
                    SendFirstContextMessage(CWE_OMG_APPID, "\r\r", inviteeList, lyncautomation, myContextObjects);
                    return;
                }
                else
                {
                    // Weather target text. It is the Location of the first contact from Lync, and
                    // falls back to the fixed default when the lookup throws or the location is
                    // blank.
                    String sWetterZiel = null;
                    try
                    {
                        sWetterZiel = "Berlin";
                        // EndLookup on the next line blocks until the lookup started here
                        // completes, so this runs synchronously.
                        IAsyncResult ar = LyncClient.GetClient().ContactManager.BeginLookup(g_lstContactUris[0], null, LyncClient.GetClient().ContactManager);
                        object contactobject = LyncClient.GetClient().ContactManager.EndLookup(ar);
                        if (contactobject != null)
                        {
                            if (contactobject is Microsoft.Lync.Model.Contact)
                            {
                                object location = (contactobject as Microsoft.Lync.Model.Contact).GetContactInformation(Microsoft.Lync.Model.ContactInformationType.Location);
                                if (location != null && !String.IsNullOrWhiteSpace(location.ToString()))
                                {
                                    sWetterZiel = location.ToString();
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }

                    Automation lyncautomation = LyncClient.GetAutomation();
                    // The location text is sent as both the first and the initial message, because
                    // neither key is set on this path.
                    SendFirstContextMessage(CWE_WEATHER_APPID, sWetterZiel, inviteeList, lyncautomation, myContextObjects);
                }
            }
            catch (Exception ex)
            {
                // Any failure not caught earlier ends the run with only a trace entry.
                Trace.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Fills in the context keys the caller has not already set, then starts an instant-message
        /// conversation with the target and blocks until BeginConversationCallBack signals g_wait.
        /// Existing keys take precedence, and checking for them first avoids the exception
        /// Dictionary.Add throws on a duplicate key. A null or empty firstIMText adds neither
        /// message key. Example: the inline SMS call already holds FirstInstantMessage =
        /// number:+4930, so only InitialMessage = \r\r is added.
        /// </summary>
        private static void SendFirstContextMessage(string sAppId, string firstIMText, List<string> inviteeList, Automation lyncautomation, Dictionary<AutomationModalitySettings, object> myContextObjects)
        {
            if (myContextObjects.ContainsKey(AutomationModalitySettings.ContextApplicationId) == false)
            {
                myContextObjects.Add(AutomationModalitySettings.ContextApplicationId, sAppId);
            }
            if (myContextObjects.ContainsKey(AutomationModalitySettings.FirstInstantMessage) == false && !String.IsNullOrEmpty(firstIMText))
            {
                myContextObjects.Add(AutomationModalitySettings.FirstInstantMessage, firstIMText);
            }
            if (myContextObjects.ContainsKey(AutomationModalitySettings.InitialMessage) == false && !String.IsNullOrEmpty(firstIMText))
            {
                myContextObjects.Add(AutomationModalitySettings.InitialMessage, firstIMText);
            }

            try
            {
                // If BeginStartConversation throws, control goes to the catch and WaitOne is
                // skipped, so nothing waits on a callback that will not come.
                lyncautomation.BeginStartConversation(AutomationModalities.InstantMessage, inviteeList, myContextObjects, new AsyncCallback(BeginConversationCallBack), lyncautomation);
                g_wait.WaitOne();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }


        /// <summary>
        /// Runs on a Lync callback thread when a conversation start finishes. It ends the start to
        /// get the ConversationWindow, then opens the extensibility window of the application that
        /// matches g_sMessageType. The nested callback ends the open and flashes the window, then
        /// sets g_wait so that Main can return. Exceptions from ending the start or opening the
        /// window also set g_wait.
        /// </summary>
        private static void BeginConversationCallBack(IAsyncResult ar)
        {
            if (ar.IsCompleted)
            {
                Automation lyncautomation = ar.AsyncState as Automation;
                try
                {
                    g_cWindow = lyncautomation.EndStartConversation(ar);
                    // The application id follows the same mapping as Main's dispatch: fax, sms,
                    // omgstate, and the weather id for everything else.
                    g_cWindow.BeginOpenExtensibilityWindow(
                        String.Compare(g_sMessageType, "fax", true) == 0 ? CWE_FAX_APPID : String.Compare(g_sMessageType, "sms", true) == 0 ? CWE_SMS_APPID : String.Compare(g_sMessageType, "omgstate", true) == 0 ? CWE_OMG_APPID : CWE_WEATHER_APPID,
                        iaOpenExtensibilityResult =>
                        {
                            try
                            {
                                if (iaOpenExtensibilityResult.IsCompleted)
                                {
                                    ((ConversationWindow)iaOpenExtensibilityResult.AsyncState).EndOpenExtensibilityWindow(iaOpenExtensibilityResult);
                                    ((ConversationWindow)iaOpenExtensibilityResult.AsyncState).FlashExtensibilityWindow(
                                            String.Compare(g_sMessageType, "fax", true) == 0 ? CWE_FAX_APPID : String.Compare(g_sMessageType, "sms", true) == 0 ? CWE_SMS_APPID : String.Compare(g_sMessageType, "omgstate", true) == 0 ? CWE_OMG_APPID : CWE_WEATHER_APPID,
                                            true);
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(ex.Message);
                            }
                            // Set after the try, so Main is released whether opening and flashing
                            // succeeded or failed.
                            g_wait.Set();
                        }, g_cWindow);
                }
                catch (NotReadyException exNotReady)
                {
                    g_wait.Set();
                    Trace.WriteLine(exNotReady.Message);
                }
                catch (Exception ex)
                {
                    g_wait.Set();
                    Trace.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Replaces each of the characters with special meaning in an LDAP search filter by a
        /// backslash and two hex digits, so the value is matched literally rather than read as a
        /// wildcard or grouping. For example, a*(b) becomes a\2a\28b\29. All other characters pass
        /// through unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Searches from a DirectoryEntry with no path, which binds to the current domain. It sets
        /// a client timeout in seconds when positive, a filter when non-empty, and loads only the
        /// listed attributes. It returns null when the search throws.
        /// </summary>
        private static SearchResultCollection FindADObjects(String filter, int searchTimeout, String[] propertiesToLoad)
        {
            SearchResultCollection resultCollection = null;
            try
            {
                Trace.WriteLine(filter);
                using (DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry()))
                {
                    if (!string.IsNullOrEmpty(filter))
                    {
                        searcher.Filter = filter;
                    }

                    if (searchTimeout > 0)
                    {
                        searcher.ClientTimeout = TimeSpan.FromSeconds(searchTimeout);
                    }

                    if ((propertiesToLoad != null) && (propertiesToLoad.Length > 0))
                    {
                        Trace.WriteLine(String.Join(",", propertiesToLoad));
                        searcher.PropertiesToLoad.AddRange(propertiesToLoad);
                    }

                    resultCollection = searcher.FindAll();
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                Trace.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }

            return resultCollection;
        }

        /// <summary>
        /// Runs the same search as FindADObjects against the given entry, here the MetaDir server,
        /// and returns null on any exception.
        /// </summary>
        private static SearchResultCollection FindLdapObjects(DirectoryEntry de, String filter, int searchTimeout, String[] propertiesToLoad, int sizeLimit)
        {
            SearchResultCollection resultCollection = null;
            try
            {
                Trace.WriteLine(filter);
                Trace.WriteLine(String.Join(",", propertiesToLoad));

                using (DirectorySearcher searcher = new DirectorySearcher(de))
                {
                    if (sizeLimit >= 0)
                    {
                        searcher.SizeLimit = sizeLimit;
                    }
                    searcher.SizeLimit = 200;
                    if (!string.IsNullOrEmpty(filter))
                    {
                        searcher.Filter = filter;
                    }

                    if (searchTimeout > 0)
                    {
                        searcher.ClientTimeout = TimeSpan.FromSeconds(searchTimeout);
                    }

                    if ((propertiesToLoad != null) && (propertiesToLoad.Length > 0))
                    {
                        Trace.WriteLine(String.Join(",", propertiesToLoad));
                        searcher.PropertiesToLoad.AddRange(propertiesToLoad);
                    }

                    resultCollection = searcher.FindAll();
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                Trace.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }

            return resultCollection;
        }
    }
}
