/*
 * Android voice control that owns one BackgroundRecognizer, wired back to this object, and drives
 * it through the base-class overrides. InitializeAudioDevices starts muted listening only when a
 * recognition service exists and recording is permitted, and otherwise only shows a dialog.
 * UnInitializeAudioDevices stops listening and restores sound. AddGrammar splits each sentence
 * into a prefix, a typed value slot and a suffix, and Speak can play a short tone before the
 * recognizer reads the text aloud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Support.V4.Content;
using Android.Support.V4.App;
using Android.Speech;
using Lorralor.Assemble.Tools.System;
using Lorralor.Assemble.View.Visualization;
using Lorralor.Assemble.ViewModel.SpeechRecognition;
using Lorralor.Assemble.ViewModel.Visualization;
using IRecognitionListener = Android.Speech.IRecognitionListener;

//https://www.programmersought.com/article/14057358390/

namespace Lorralor.Assemble.Visualization.UI.Android.SpeechRecognition
{
  public class VoiceControlAndroid : VoiceControlBase
    {
        #region Attributes

        private Context context;

        //Speech Recognition
        private BackgroundRecognizer recognizer;

        /// <summary>
        /// Holds the strings "0" to "99" after construction.
        /// </summary>
        private HashSet<string> audioValueKeys = new HashSet<string>();
        private HashSet<string> audioBoolKeys = new HashSet<string>();
        /// <summary>
        /// Filled by AddGrammar and emptied by ClearGrammars.
        /// </summary>
        private HashSet<SentenceGrammar> grammars = new HashSet<SentenceGrammar>();
        private ToneGenerator beep;

        #endregion

        #region Constructor

        public VoiceControlAndroid(Context context) : base()
        {
            this.context = context;

            recognizer = new BackgroundRecognizer();
            // The recognizer's callbacks read IsActive, TestModus, IsStarted and StartCommand from
            // this instance and call its GetAnswerAndSendValue.
            recognizer.Initialize(context, this);
             
            for (int i = 0; i < 100; i++)
            {
                audioValueKeys.Add(i.ToString());
            }

            audioBoolKeys.Add("TRUE");
            audioBoolKeys.Add("FALSE");
        }

        #endregion

        #region Overrides

        public override void InitializeAudioDevices()
        {
            // Availability is checked before permission, so a device without recognition shows the
            // not-installed dialog even when recording is allowed.
            if (SpeechRecognizer.IsRecognitionAvailable(context))
            {
                if (ContextCompat.CheckSelfPermission(context, global::Android.Manifest.Permission.RecordAudio) == Permission.Granted)
                {
                    // Posted to the main synchronization context because Android's
                    // SpeechRecognizer must be used from the main thread.
                    global::Android.App.Application.SynchronizationContext.Post(_ => {
                        recognizer.SetMuted(true);
                        recognizer.StartListening();
                    }, null);
                }
                else
                {
                    AlertDialog.Builder dialog = new AlertDialog.Builder(context);
                    dialog.SetTitle(AssembleRes.VoiceRecordPermissionMissed);

                    // The OK handler is empty, so pressing it only closes the dialog and
                    // recognition is not started.
                    dialog.SetPositiveButton(AssembleRes.Button_Vital_Ok, (senderAlert, args) =>
                    {

                    });

                    dialog.Show();

                    return;
                }
            }
            else
            {
                AlertDialog.Builder installDialog = new AlertDialog.Builder(context);
                installDialog.SetTitle(AssembleRes.VoiceNotInstalled);

                installDialog.SetPositiveButton(AssembleRes.Button_Vital_Ok, (senderAlert, args) =>
                {

                });

                installDialog.Show();
            }
        }

        public override void UnInitializeAudioDevices()
        {
            // Stops recognition before unmuting, on the same main-thread context, so the music
            // stream the recognizer muted is restored.
            global::Android.App.Application.SynchronizationContext.Post(_ => { recognizer.StopListening(); recognizer.SetMuted(false); }, null);
        }

        public override void AddGrammar(string sentence)
        {
        }

        public override void AddGrammar(string sentence,Connector connector)
        {
            SentenceGrammar newGramma = new SentenceGrammar();
            newGramma.AssembleOid = sentence;
            newGramma.ValueState = GrammarSlot.NotAssigned;
            // Contains is a substring test but the loop compares whole words, so a key found only
            // inside a longer word sends every word to Prefix with state NotAssigned.
            if (sentence.Contains(AssembleRes.VoiceReadingValueKey))
            {
                // Example: with the key written as KEY and a FLOAT connector, "set level to KEY
                // percent" gives Prefix "set level to ", IsNumeric and Suffix "percent ".
                string[] wordSplit = sentence.Split(' ');
                for (int i = 0; i < wordSplit.Length; i++)
                {
                    if (wordSplit[i].Equals(AssembleRes.VoiceReadingValueKey))
                    {
                        if (connector.ValueType == (int)FieldType.FLOAT)
                        {
                            newGramma.ValueState = GrammarSlot.IsNumeric;
                        }
                        else if (connector.ValueType == (int)FieldType.BOOL)
                        {
                            newGramma.ValueState = GrammarSlot.IsBool;
                        }
                    }
                    else
                    {
                        // If the connector is neither FLOAT nor BOOL the state stays NotAssigned,
                        // so words after the key also join Prefix.
                        if (newGramma.ValueState == GrammarSlot.NotAssigned)
                        {
                            newGramma.Prefix += wordSplit[i] + " ";
                        }
                        else
                        {
                            newGramma.Suffix += wordSplit[i] + " ";
                        }
                    }
                }
            }
            grammars.Add(newGramma);
        }
        public override void ClearGrammars()
        {
            grammars.Clear();
        }
        public override void Speak(string text, bool withSignal)
        {
            if (withSignal)
            {
                // Tone failures are swallowed so the text below is still spoken.
                try
                {
                    // Created once on the alarm stream with volume 100 and reused; each tone lasts
                    // 200 ms.
                    if (beep == null)
                        beep = new ToneGenerator(Stream.Alarm, 100);
                    beep.StartTone(Tone.CdmaAlertCallGuard, 200);
                }
                catch (System.Exception)
                {

                }
            }

            // Null or empty text is ignored by the recognizer; other text flushes whatever it is
            // still speaking.
            recognizer.Speak(text);
        }
        #endregion
    }

}
