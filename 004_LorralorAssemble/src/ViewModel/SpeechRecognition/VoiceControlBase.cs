using System;
using System.Collections.Generic;
using System.Globalization;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.VoiceControl;
using Lorralor.Assemble.ViewModel.Visualization;
using Lorralor.Assemble.Visualization.UI.Android;

namespace Lorralor.Assemble.ViewModel.SpeechRecognition
{
    /// <summary>
    /// Voice control of a schema: once StartCommand is heard, a sentence of one of the voice
    /// commands of the schema's function blocks sets the command's connector and gets the command's
    /// answer. A sentence may hold the value slot AssembleRes.VoiceReadingValueKey ("heating to
    /// {value} degrees"); one without it sets the command's TriggerValue. The platform subclass
    /// listens, registers the grammars and speaks.
    /// </summary>
    public abstract class VoiceControlBase
    {
        private bool isActive;
        private readonly List<KeyValuePair<VoiceCommand, Connector>> commands = new List<KeyValuePair<VoiceCommand, Connector>>();

        /// <summary>
        /// Raised with the connector as sender once a command has set its NewValue.
        /// </summary>
        public event EventHandler ValueSet;

        public string StartCommand { get; set; }
        public bool IsStarted { get; set; }
        public bool TestModus { get; set; }

        /// <summary>
        /// Switching on starts listening, switching off stops it.
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            set
            {
                if (isActive == value)
                    return;
                isActive = value;
                if (value)
                    InitializeAudioDevices();
                else
                    UnInitializeAudioDevices();
            }
        }

        public abstract void InitializeAudioDevices();
        public abstract void UnInitializeAudioDevices();
        public abstract void AddGrammar(string sentence);
        public abstract void AddGrammar(string sentence, Connector connector);
        public abstract void ClearGrammars();
        public abstract void Speak(string text, bool withSignal);

        /// <summary>
        /// Takes the voice commands of all function blocks. A command names its connector by port
        /// address and connector id within its block, both nonzero, as
        /// FunctionBlockMfc.CollectVoiceCommands resolves them in the runtime.
        /// </summary>
        public void LoadGrammars(Schema schema)
        {
            ClearGrammars();
            commands.Clear();
            if (schema != null && schema.Functionblock != null)
                LoadGrammars(schema.Functionblock);
        }

        private void LoadGrammars(Functionblock fb)
        {
            foreach (VoiceCommand command in fb.VoiceCommands.Values)
            {
                // An empty text or answer is read back as null.
                if (string.IsNullOrEmpty(command.Text))
                    continue;
                Port port = command.FBAddress != 0 && command.ConId != 0 ? fb.FindPort(command.FBAddress) : null;
                Connector connector = port == null ? null : port.FindConnector(command.ConId);
                commands.Add(new KeyValuePair<VoiceCommand, Connector>(command, connector));
                if (connector == null)
                    AddGrammar(command.Text);
                else
                    AddGrammar(command.Text, connector);
            }
            foreach (Functionblock child in fb.Functionblocks)
                LoadGrammars(child);
        }

        /// <summary>
        /// Finds the command the text says (case-insensitive; the slot takes a number, or on/off for
        /// a boolean connector; a given value is what the slot heard), sets the connector's NewValue
        /// and returns the answer with the word heard, else the value, in place of the slot key.
        /// Expert commands count only when isExpert. Other text sets nothing and gets no answer.
        /// </summary>
        public string GetAnswerAndSendValue(bool isExpert, string text, string value)
        {
            string key = AssembleRes.VoiceReadingValueKey;
            string spoken = text.Trim();
            foreach (KeyValuePair<VoiceCommand, Connector> entry in commands)
            {
                VoiceCommand command = entry.Key;
                Connector connector = entry.Value;
                if (command.IsExpert && !isExpert)
                    continue;

                double? number = command.TriggerValue;
                string word = null;
                int slot = command.Text.IndexOf(key, StringComparison.Ordinal);
                if (slot < 0)
                {
                    if (!spoken.Equals(command.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                else
                {
                    string prefix = command.Text.Substring(0, slot).Trim();
                    string suffix = command.Text.Substring(slot + key.Length).Trim();
                    if (connector == null || spoken.Length < prefix.Length + suffix.Length
                        || !spoken.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !spoken.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    word = string.IsNullOrEmpty(value) ? spoken.Substring(prefix.Length, spoken.Length - prefix.Length - suffix.Length).Trim() : value;
                    number = ToValue(word, connector);
                    if (number == null)
                        continue;
                }

                if (connector != null && number.HasValue)
                {
                    connector.NewValue = number;
                    ValueSet?.Invoke(connector, EventArgs.Empty);
                }
                return (command.Answer ?? string.Empty).Replace(key, word ?? Convert.ToString(number ?? (connector == null ? null : connector.Value), CultureInfo.CurrentCulture));
            }
            return string.Empty;
        }

        private static double? ToValue(string word, Connector connector)
        {
            if (connector.ValueType == (byte)PortConnectorValueTypes.Boolean)
            {
                if (word.Equals("on", StringComparison.OrdinalIgnoreCase) || word.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase))
                    return 1;
                if (word.Equals("off", StringComparison.OrdinalIgnoreCase) || word.Equals(bool.FalseString, StringComparison.OrdinalIgnoreCase))
                    return 0;
                return null;
            }
            double number;
            return double.TryParse(word, NumberStyles.Float, CultureInfo.CurrentCulture, out number) ? number : (double?)null;
        }
    }
}
