// Stand-in for the Lync client (Microsoft.Lync.Model of the Lync 2013 SDK), which can't run here.
// Its contacts come from contacts.txt beside this dll, one a line: SIP or tel URI, display name, location, mobile (tab-separated).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Lync.Model.Extensibility;

namespace Microsoft.Lync.Model
{
    public enum ContactInformationType
    {
        DisplayName,
        PresenceStatus,
        ContactEndpoints,
        Location
    }

    public enum ContactEndpointType
    {
        Mobile
    }

    public class NotReadyException : Exception
    {
    }

    public class ContactEndpoint
    {
        public ContactEndpointType Type { get; set; }
        public string Uri { get; set; }
    }

    public class LyncClient
    {
        static LyncClient g_client = new LyncClient();
        static Automation g_automation = new Automation();

        public ContactManager ContactManager { get; } = new ContactManager();

        /// <summary>
        /// Always hands back the one shared instance, whereas the real GetClient throws when no
        /// Lync client is running.
        /// </summary>
        public static LyncClient GetClient()
        {
            return g_client;
        }

        public static Automation GetAutomation()
        {
            return g_automation;
        }
    }

    public class ContactManager
    {
        /// <summary>
        /// Does nothing and returns nothing here, while the real method returns a new subscription
        /// object.
        /// </summary>
        public void CreateSubscription()
        {
        }

        public Contact GetContactByUri(string sUri)
        {
            string sBook = Path.Combine(Path.GetDirectoryName(typeof(ContactManager).Assembly.Location), "contacts.txt");
            foreach (string sLine in File.ReadAllLines(sBook))
            {
                string[] sFields = sLine.Split('\t');
                if (string.Compare(sFields[0], sUri, true) == 0)
                {
                    return new Contact(sFields);
                }
            }
            return new Contact(new string[] { sUri, "", "", "" });
        }

        /// <summary>
        /// Calls the callback on the caller's thread before returning, while the real lookup
        /// completes later.
        /// </summary>
        public IAsyncResult BeginLookup(string sUri, AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Complete(GetContactByUri(sUri), callback, state);
        }

        public object EndLookup(IAsyncResult ar)
        {
            return ((CompletedAsyncResult)ar).Result;
        }
    }

    public class Contact
    {
        string[] m_sFields;

        internal Contact(string[] sFields)
        {
            m_sFields = sFields;
        }

        public IDictionary<ContactInformationType, object> GetContactInformation(IEnumerable<ContactInformationType> types)
        {
            Dictionary<ContactInformationType, object> information = new Dictionary<ContactInformationType, object>();
            foreach (ContactInformationType type in types)
            {
                information[type] = GetContactInformation(type);
            }
            return information;
        }

        public object GetContactInformation(ContactInformationType type)
        {
            switch (type)
            {
                case ContactInformationType.DisplayName:
                    return m_sFields[1];
                case ContactInformationType.Location:
                    return m_sFields[2];
                case ContactInformationType.ContactEndpoints:
                    List<object> endpoints = new List<object>();
                    if (m_sFields[3] != "")
                    {
                        endpoints.Add(new ContactEndpoint { Type = ContactEndpointType.Mobile, Uri = "tel:" + m_sFields[3] });
                    }
                    return endpoints;
                default:
                    return null;
            }
        }
    }

    class CompletedAsyncResult : IAsyncResult
    {
        public object Result { get; set; }
        public object AsyncState { get; set; }
        public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }

        public static IAsyncResult Complete(object result, AsyncCallback callback, object state)
        {
            CompletedAsyncResult ar = new CompletedAsyncResult { Result = result, AsyncState = state };
            if (callback != null)
            {
                callback(ar);
            }
            return ar;
        }
    }
}
