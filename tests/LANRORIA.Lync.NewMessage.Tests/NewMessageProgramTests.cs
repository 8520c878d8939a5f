/*
 * Runs the built LANRORIA.Lync.NewMessage.exe as its own mono process per test, passing
 * command-line switches and checking only its standard output. Start puts the stubs folder first
 * on PATH, so fqsend and Lync automation requests show up as printed lines; Run reads that output
 * to the end. The install test points mono at a throwaway registry through MONO_REGISTRY_PATH and
 * reads the keys back with Microsoft.Win32.Registry. The inline fax test drives the program's file
 * dialog with xdotool, so it needs a visible X display and xdotool on the machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace LANRORIA.Lync.NewMessage.Tests
{
    public class NewMessageProgramTests
    {
        static string g_sBin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Climbs five folders from the test's output folder, so the build output must lie exactly
        /// five levels below the folder that holds stubs.
        /// </summary>
        static string g_sStubs = Path.GetFullPath(Path.Combine(g_sBin, "../../../../../stubs"));

        // Starts the program the way Lync does: its own mono process, with stubs/ (fqsend.exe) on PATH.
        static Process Start(params string[] args)
        {
            // Each argument is wrapped in double quotes and joined by spaces, e.g.
            // Start("/install", "/messageType", "Fax") runs mono "…/LANRORIA.Lync.NewMessage.exe"
            // "/install" "/messageType" "Fax".
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(g_sBin, "LANRORIA.Lync.NewMessage.exe") }.Concat(args).Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // ':' is the Unix PATH separator; prepending makes the stub fqsend win over any other
            // on PATH.
            start.EnvironmentVariables["PATH"] = g_sStubs + ":" + start.EnvironmentVariables["PATH"];
            return Process.Start(start);
        }

        /// <summary>
        /// Blocks until the child closes its output; the exit code is never checked, so only the
        /// printed text counts.
        /// </summary>
        static string Run(params string[] args)
        {
            using (Process process = Start(args))
            {
                return process.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            string sOutput = Run("/help");

            // Asserts two lines of the usage text verbatim, so any rewording of the help breaks
            // this test.
            Assert.Contains("Register Contextmenu: /install /messageType Fax /targetUri sip:bot@company.lan", sOutput);
            Assert.Contains("/searchField: overwrite standard lookup field for address resolution", sOutput);
        }

        [Fact]
        public void InstallWritesTheContextMenuAndUninstallRemovesIt()
        {
            const string sRoot = @"SOFTWARE\Microsoft\Communicator\ContextConversations";
            // Sets the variable for this whole test process, so every child started afterwards, in
            // this test or later ones, inherits the fresh, empty registry folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

            // An unknown message type must write nothing at all, not even the root key.
            Run("/install", "/messageType", "Telex");
            Assert.Null(Registry.LocalMachine.OpenSubKey(sRoot));

            // Fax is installed twice; the Single() below proves the second install replaces the
            // instance instead of adding one, and its Parameters come from the second call.
            Run("/install", "/messageType", "Fax");
            Run("/install", "/messageType", "Fax", "/targetUri", "sip:faxbot@company.lan", "/estosMetaDirContext", "dc=partner");
            Run("/install", "/messageType", "sms");
            // Opened by the Fax GUID; the lower-case "sms" install in between adds the other key
            // seen in the list below.
            RegistryKey fax = Registry.LocalMachine.OpenSubKey(sRoot + @"\{72914687-C28A-480C-8915-969596D19498}");
            Assert.Equal("New Fax", fax.OpenSubKey("ContextData").GetValue("InitMessage"));
            Assert.Equal("ZeroFootprint", fax.OpenSubKey("Delivery").GetValue("DeliveryMode"));
            RegistryKey instance = fax.OpenSubKey("Instance").OpenSubKey(fax.OpenSubKey("Instance").GetSubKeyNames().Single());
            Assert.Equal("LANRORIA.Lync.NewMessage.exe", instance.GetValue("Program"));
            // BaseDirectory ends in '/', but the stored Folder must not.
            Assert.Equal(g_sBin.TrimEnd('/'), instance.GetValue("Folder"));
            // The %1 and %2 placeholders feed /userUri and /contactUris, the switches the other
            // tests pass by hand; every given switch is echoed quoted.
            Assert.Equal("/userUri \"%1\" /contactUris \"%2\" /messageType \"Fax\" /targetUri \"sip:faxbot@company.lan\" /estosMetaDirContext \"dc=partner\"", instance.GetValue("Parameters"));
            // Names are lower-cased and sorted, so neither key-name case nor enumeration order
            // matters.
            Assert.Equal(new[] { "{72914687-c28a-480c-8915-969596d19498}", "{8d5511b6-0c42-4aa0-b7ae-1387de735d14}" }, Registry.LocalMachine.OpenSubKey(sRoot).GetSubKeyNames().Select(s => s.ToLower()).OrderBy(s => s));

            // Uninstalling "SMS" removes the key installed as "sms", so message types match
            // case-insensitively; comparing with the list above shows 8d5511b6… is the SMS key.
            Run("/uninstall", "/messageType", "SMS");
            Assert.Equal(new[] { "{72914687-c28a-480c-8915-969596d19498}" }, Registry.LocalMachine.OpenSubKey(sRoot).GetSubKeyNames().Select(s => s.ToLower()));
        }

        [Fact]
        public void FaxTakesNumberAndNameFromActiveDirectory()
        {
            // The expected line is what the stub fqsend on PATH prints; the number carries the
            // message type's prefix, here FAX:.
            Assert.Equal("fqsend /calledPartyNumber FAX:+494011119 /calledPartyName Alice Adams\n", Run("/userUri", "sip:me@company.lan", "/contactUris", "<sip:alice@company.lan>", "/messageType", "Fax"));
        }

        [Fact]
        public void SmsTakesNumberAndNameFromTheMetaDirectory()
        {
            // /estosMetaDir names the host to query, here localhost, so this test needs a
            // reachable directory there.
            Assert.Equal("fqsend /calledPartyNumber SMS:+491703333333 /calledPartyName Carol Clark\n", Run("/userUri", "sip:me@company.lan", "/contactUris", "<sip:carol@partner.lan>", "/messageType", "SMS", "/estosMetaDir", "localhost"));
        }

        [Fact]
        public void FaxToATelUriTakesTheNumberFromTheCommandLineAndTheNameFromLync()
        {
            // The number is the tel URI's own +4930123456, and the lower-case "fax" still selects
            // the fax path.
            Assert.Equal("fqsend /calledPartyNumber FAX:+4930123456 /calledPartyName Dave Doe\n", Run("/userUri", "sip:me@company.lan", "/contactUris", "<tel:+4930123456>", "/messageType", "fax"));
        }

        [Fact]
        public void SmsTakesTheMobileEndpointFromLync()
        {
            // The stub reports the mobile endpoint as "tel:+491705555555"; the output shows the
            // tel: part dropped and SMS: put in front.
            Assert.Equal("fqsend /calledPartyNumber SMS:+491705555555 /calledPartyName Erin Example\n", Run("/userUri", "sip:me@company.lan", "/contactUris", "<sip:erin@company.lan>", "/messageType", "sms"));
        }

        [Fact]
        public void SearchFieldReplacesTheLookedUpAttribute()
        {
            // Same contact as the plain fax test, but /searchField mobile turns the number from
            // +494011119 into +491701111111.
            Assert.Equal("fqsend /calledPartyNumber FAX:+491701111111 /calledPartyName Alice Adams\n", Run("/userUri", "sip:me@company.lan", "/contactUris", "<sip:alice@company.lan>", "/messageType", "Fax", "/searchField", "mobile"));
        }

        [Fact]
        public void ContactUrisAreCutToSipAndTelUris()
        {
            // Bracketed URIs carrying ';' parameters plus one with no scheme give one fqsend line
            // with two numbers joined by ';' and a single name.
            Assert.Equal("fqsend /calledPartyNumber FAX:+494011119;+498922229 /calledPartyName Bob Baker\n", Run("/userUri", "sip:me@company.lan", "/contactUris", "<sip:alice@company.lan;opaque=user:epid:x;gruu>,<bob@supplier.lan>,<tel:+498922222;phone-context=company.lan>", "/messageType", "Fax"));
            // Without /contactUris the program prints nothing, so fqsend is not run.
            Assert.Equal("", Run("/userUri", "sip:me@company.lan", "/messageType", "Fax"));
        }

        [Fact]
        public void InlineFaxSendsTheFileChosenInTheDialog()
        {
            // GetTempFileName creates an empty file, so the typed path names an existing file.
            string sFile = Path.GetTempFileName();
            string[] args = { "/userUri", "sip:me@company.lan", "/contactUris", "<sip:alice@company.lan>", "/messageType", "Fax", "/inline", "/targetUri", "sip:faxbot@company.lan" };
            using (Process process = Start(args))
            {
                // --sync waits until a visible window titled exactly "Open" appears before typing
                // the path; the Return below confirms it.
                Process.Start("xdotool", "search --sync --onlyvisible --name ^Open$ type " + sFile).WaitForExit();
                Process.Start("xdotool", "key Return").WaitForExit();
                // With a file chosen, the conversation uses ContextChat and passes the path as
                // ContextApplicationData; the lines come from the stub automation in call order:
                // start, settings, open, flash.
                Assert.Equal("StartConversation ContextChat with sip:faxbot@company.lan\nSupportsRichText = True\nFirstInstantMessage = number:+494011119\nContextApplicationId = {FFBCC811-076C-4E50-AE5D-F55DAC0309C4}\nContextApplicationData = " + sFile + "\nOpenExtensibilityWindow {FFBCC811-076C-4E50-AE5D-F55DAC0309C4}\nFlashExtensibilityWindow {FFBCC811-076C-4E50-AE5D-F55DAC0309C4}\n", process.StandardOutput.ReadToEnd());
            }

            using (Process process = Start(args))
            {
                // Escape cancels the dialog; the expected output then falls back to InstantMessage
                // and has no ContextApplicationData line.
                Process.Start("xdotool", "search --sync --onlyvisible --name ^Open$ key Escape").WaitForExit();
                Assert.Equal("StartConversation InstantMessage with sip:faxbot@company.lan\nSupportsRichText = True\nFirstInstantMessage = number:+494011119\nContextApplicationId = {FFBCC811-076C-4E50-AE5D-F55DAC0309C4}\nOpenExtensibilityWindow {FFBCC811-076C-4E50-AE5D-F55DAC0309C4}\nFlashExtensibilityWindow {FFBCC811-076C-4E50-AE5D-F55DAC0309C4}\n", process.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void InlineSmsStartsTheSmsConversation()
        {
            // "InitialMessage = \r\r\n" means the setting's value is two carriage returns,
            // followed by the newline of WriteLine.
            Assert.Equal("StartConversation InstantMessage with sip:smsbot@company.lan\nSupportsRichText = True\nFirstInstantMessage = number:+491705555555\nContextApplicationId = {F5BCC811-076C-4E50-AE5D-F55DAC0309C4}\nInitialMessage = \r\r\nOpenExtensibilityWindow {F5BCC811-076C-4E50-AE5D-F55DAC0309C4}\nFlashExtensibilityWindow {F5BCC811-076C-4E50-AE5D-F55DAC0309C4}\n", Run("/userUri", "sip:me@company.lan", "/contactUris", "<sip:erin@company.lan>", "/messageType", "SMS", "/inline", "/targetUri", "sip:smsbot@company.lan"));
        }

        [Fact]
        public void OmgstateStartsTheOmgConversation()
        {
            // Setting lines appear in the order the stub enumerates the passed dictionary, so this
            // pins ContextApplicationId ahead of both messages, which hold "\r\r" and no number.
            Assert.Equal("StartConversation InstantMessage with sip:omgbot@company.lan\nSupportsRichText = True\nContextApplicationId = {F390BDA7-F735-4116-B226-1A51FE81766F}\nFirstInstantMessage = \r\r\nInitialMessage = \r\r\nOpenExtensibilityWindow {F390BDA7-F735-4116-B226-1A51FE81766F}\nFlashExtensibilityWindow {F390BDA7-F735-4116-B226-1A51FE81766F}\n", Run("/userUri", "sip:me@company.lan", "/contactUris", "<sip:alice@company.lan>", "/messageType", "omgstate", "/targetUri", "sip:omgbot@company.lan"));
        }

        [Fact]
        public void WeatherSendsTheContactsLocationOrBerlin()
        {
            // The contact's location, Hamburg, fills both FirstInstantMessage and InitialMessage.
            Assert.Equal("StartConversation InstantMessage with sip:weatherbot@company.lan\nSupportsRichText = True\nContextApplicationId = {F03CFCE7-4AFC-45ED-B8BD-5AF96633577C}\nFirstInstantMessage = Hamburg\nInitialMessage = Hamburg\nOpenExtensibilityWindow {F03CFCE7-4AFC-45ED-B8BD-5AF96633577C}\nFlashExtensibilityWindow {F03CFCE7-4AFC-45ED-B8BD-5AF96633577C}\n", Run("/userUri", "sip:me@company.lan", "/contactUris", "<sip:alice@company.lan>", "/messageType", "weather", "/targetUri", "sip:weatherbot@company.lan"));
            // Per the test name, Berlin is what a contact without a location gets.
            Assert.Contains("FirstInstantMessage = Berlin\n", Run("/userUri", "sip:me@company.lan", "/contactUris", "<sip:erin@company.lan>", "/messageType", "weather", "/targetUri", "sip:weatherbot@company.lan"));
        }
    }
}
