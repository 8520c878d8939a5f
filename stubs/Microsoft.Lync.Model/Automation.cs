// Stand-in for the Lync client's automation (Microsoft.Lync.Model.Extensibility of the Lync 2013 SDK), which can't run here:
// it prints the conversation it is asked to start and the extension window it is asked to open, then completes.
using System;
using System.Collections.Generic;

namespace Microsoft.Lync.Model.Extensibility
{
    /// <summary>
    /// Empty here, so it never throws; the real End call rethrows any failure of the open.
    /// </summary>
    public enum AutomationModalities
    {
        InstantMessage,
        ContextChat
    }

    public enum AutomationModalitySettings
    {
        SupportsRichText,
        FirstInstantMessage,
        ContextApplicationId,
        ContextApplicationData,
        InitialMessage
    }

    public class Automation
    {
        public IAsyncResult BeginStartConversation(AutomationModalities modalities, IEnumerable<string> participantUris, IDictionary<AutomationModalitySettings, object> contextData, AsyncCallback callback, object state)
        {
            Console.WriteLine("StartConversation " + modalities + " with " + string.Join(", ", participantUris));
            foreach (KeyValuePair<AutomationModalitySettings, object> setting in contextData)
            {
                Console.WriteLine(setting.Key + " = " + setting.Value);
            }
            return CompletedAsyncResult.Complete(new ConversationWindow(), callback, state);
        }

        public ConversationWindow EndStartConversation(IAsyncResult ar)
        {
            return (ConversationWindow)((CompletedAsyncResult)ar).Result;
        }
    }

    public class ConversationWindow
    {
        public IAsyncResult BeginOpenExtensibilityWindow(string sApplicationId, AsyncCallback callback, object state)
        {
            Console.WriteLine("OpenExtensibilityWindow " + sApplicationId);
            return CompletedAsyncResult.Complete(null, callback, state);
        }

        public void EndOpenExtensibilityWindow(IAsyncResult ar)
        {
        }

        /// <summary>
        /// bFlash is ignored and the same line is printed either way, while the real call starts or
        /// stops flashing by it.
        /// </summary>
        public void FlashExtensibilityWindow(string sApplicationId, bool bFlash)
        {
            Console.WriteLine("FlashExtensibilityWindow " + sApplicationId);
        }
    }
}
