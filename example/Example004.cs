// The host's part for the Sonos chime driver: creates it through its entry point, prints what it
// reports, and passes it commands and wizard steps read from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Sellevan.Selvilin.SonosChime;

namespace Example
{
    public static class Example004
    {
        /// <summary>
        /// Input lines: "TriggerChime 1", "playChime_2", "ChimeLevel 40",
        /// "Next Licence LicenceKey=ABC-123", "Next Setup AuthCode=...", "Finish Setup", "quit".
        /// </summary>
        public static void Run()
        {
            // The slashes sit inside one segment; Path.Combine keeps that text as given.
            var dataFolder = Path.Combine(
                Crestron.SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory(),
                "user/Data/ThirdParty/SELLEVAN/CHSONOSCHIME");

            var controller = new SonosChimeEntryPoint().CreateDriverControllerInstance(
                new DriverControllerCreationArgs("Front Door", dataFolder));

            // Handlers come before ReadProperties, so changes during the first read are printed
            // too.
            controller.PropertyChanged += (sender, change) => Console.WriteLine("property " + change.Id + " = " + Show(change.Value));
            controller.ConfigurationValueChanged += (sender, change) => Console.WriteLine("value " + change.Id + " = " + Show(change.Value));

            foreach (var property in controller.ReadProperties())
            {
                Console.WriteLine("property " + property.Key + " = " + Show(property.Value));
            }

            string line;
            // Ends on end of input or quit; either way the controller is disposed below.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // RemoveEmptyEntries treats runs of spaces as one; a blank line gives no words and
                // is skipped.
                var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                try
                {
                    // Case-sensitive: "next" is sent to ExecuteCommand as a command name.
                    if (words[0] == "Next" || words[0] == "Back" || words[0] == "Finish")
                    {
                        ApplyStep(controller, words);
                    }
                    else
                    {
                        // Only the second word is passed; more words are ignored. The cast gives
                        // both branches the type DriverEntityValue?.
                        controller.ExecuteCommand(words[0], words.Length > 1 ? Value(words[1]) : (DriverEntityValue?)null);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("refused: " + ex.Message);
                }
            }

            controller.Dispose();
            Console.WriteLine("disposed");
        }

        /// <summary>
        /// "Next|Back|Finish &lt;step&gt; key=value ...".
        /// </summary>
        private static void ApplyStep(DriverController controller, string[] words)
        {
            var action = (DataDrivenConfigurationController.ApplyConfigurationAction)Enum.Parse(
                typeof(DataDrivenConfigurationController.ApplyConfigurationAction), words[0]);
            var values = new Dictionary<string, DriverEntityValue?>();

            // Words from the third on: "AuthCode=a=b" keeps "a=b", a word without '=' gets an
            // empty value, and a repeated key keeps its last value.
            for (var i = 2; i < words.Length; i++)
            {
                var pair = words[i].Split(new[] { '=' }, 2);
                values[pair[0]] = new DriverEntityValue(pair.Length == 2 ? pair[1] : "");
            }

            // With no step word the step name is null.
            var errors = controller.ApplyConfiguration(action, words.Length > 1 ? words[1] : null, values);

            // A null result means the step was accepted.
            if (errors == null)
            {
                Console.WriteLine(words[0] + " " + (words.Length > 1 ? words[1] : "") + ": passed");
                return;
            }

            foreach (var error in errors.ItemErrors)
            {
                Console.WriteLine(words[0] + " " + (words.Length > 1 ? words[1] : "") + ": error " + error.Key + ": " + error.Value);
            }
        }

        private static DriverEntityValue Value(string text)
        {
            long number;
            // "40" becomes a number and "playChime_2" stays text; any text long.TryParse takes is
            // sent as a number.
            return long.TryParse(text, out number) ? new DriverEntityValue(number) : new DriverEntityValue(text);
        }

        private static string Show(DriverEntityValue? value)
        {
            // A missing value prints "(none)" rather than an empty string.
            return value.HasValue ? value.Value.ToString() : "(none)";
        }
    }
}
