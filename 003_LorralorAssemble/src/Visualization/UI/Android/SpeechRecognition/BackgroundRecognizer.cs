using System;
using System.Threading;

using Android.Content;

using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Speech;
using Android.Speech.Tts;

using Java.Lang;

using Lorralor.Assemble.ViewModel.SpeechRecognition;
using static Android.Speech.Tts.TextToSpeech;
using Locale = Java.Util.Locale;
using Timer = System.Timers.Timer;

namespace Lorralor.Assemble.Visualization.UI.Android.SpeechRecognition
{
    //https://www.programmersought.com/article/9626193056/
    public class BackgroundRecognizer : Java.Lang.Object, IRecognitionListener, IOnInitListener
    {
        /// <summary>
        /// Null after StopListening. StartListening rebuilds it through SetupStuff whenever it is
        /// null.
        /// </summary>
        private SpeechRecognizer speech;
        private Intent speechIntent;

        private AudioManager audioManager;
        /// <summary>
        /// Below API 23 SetStreamMute requests add up, so it is only called when this state changes.
        /// </summary>
        private bool streamMuted = false;
        private Context context;

        private VoiceControlBase voiceControl;

        private global::Android.Speech.Tts.TextToSpeech tts;

        public string Words;

        /// <summary>
        /// Set on every StartListening. OnError measures the elapsed time from here.
        /// </summary>
        private long startTime;
        /// <summary>
        /// Time of the last partial result that was not compared with the start command. A partial
        /// is compared only after more than delaybegin ms have passed since this time.
        /// </summary>
        private long lastPartialResult;

        /// <summary>
        /// Set in OnReadyForSpeech and never reset in this class, so from the first ready callback
        /// on, OnError no longer drops early NoMatch errors.
        /// </summary>
        private bool hasBegin = false;

        // Handler for delays
        private Handler delayhandler = new Handler();
        /// <summary>
        /// Both handlers come from the parameterless constructor, so they post to the looper of the
        /// thread that creates this object.
        /// </summary>
        private Handler delayhandler2 = new Handler();

        // Was the code restarted at least once
        private bool wasrestarted = true;

        public BackgroundRecognizer()
        {
        }

        /// <summary>
        /// Xamarin.Android calls this when it wraps an existing Java instance of this class.
        /// </summary>
        public BackgroundRecognizer(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        // Delays
        private static int maxspeak = 5;
        /// <summary>
        /// Milliseconds. It is both the wait before a delayed restart and the minimum gap between
        /// two start-phrase checks of partial results.
        /// </summary>
        private static int delaybegin = 500;
        /// <summary>
        /// Milliseconds between hearing the start phrase and listening, unmuted, for the command.
        /// </summary>
        private static int delaydelay = 500;
        /// <summary>
        /// A NoMatch error within 5000 ms of a start, before any ready callback, is ignored by
        /// OnError.
        /// </summary>
        private static int delayundermida = 5000;
        /// <summary>
        /// After the first ready callback, errors within 30000 ms of a start keep the music stream
        /// muted. Later errors unmute it.
        /// </summary>
        private static int delayovermida = 30000;




        #region Initialization

        // Stores the context and the voice control
        public void Initialize(Context context, VoiceControlBase voiceControl)
        {
            // Must run before StartListening, because SetupStuff and every callback use context
            // and voiceControl.
            this.context = context;
            this.voiceControl = voiceControl;
            Words = string.Empty;
        }

        // Creates the AudioManager, TextToSpeech, SpeechRecognizer and SpeechRecognitionIntent
        private void SetupStuff()
        {
            audioManager = (AudioManager)context.GetSystemService(Context.AudioService);

            // Speach
            if (tts != null)
            {
                tts.Shutdown();
            }
            tts = new global::Android.Speech.Tts.TextToSpeech(context, this, "com.google.android.tts");
            tts.SetLanguage(Locale.Default);

            speech = SpeechRecognizer.CreateSpeechRecognizer(context); // Initalize it
            speech.SetRecognitionListener(this); // Make it so this class can be called because it is a speech recognizer


            // Set the recogniser intent (com.google.android.voicesearch) works for kitkat and higher
            // com.google.android.googlequicksearchbox works for lollipop -> oreo
            speechIntent = new Intent("android.speech.action.VOICE_SEARCH_HANDS_FREE");
            speechIntent.PutExtra(RecognizerIntent.ExtraLanguageModel, RecognizerIntent.LanguageModelFreeForm);
            speechIntent.PutExtra(RecognizerIntent.ExtraCallingPackage, context.PackageName);
            speechIntent.PutExtra(RecognizerIntent.ExtraPartialResults, true);
            // Up to maxspeak alternatives are requested, but OnPartialResults and OnResults only
            // read the first one.
            speechIntent.PutExtra(RecognizerIntent.ExtraMaxResults, maxspeak);
            speechIntent.PutExtra(RecognizerIntent.ExtraLanguage, Locale.Default);

            if ((int)Build.VERSION.SdkInt >= 23)
            {
                speechIntent.PutExtra("android.speech.action.VOICE_SEARCH_HANDS_FREE", "android.speech.extra.DICTATION_MODE");
            }
        }

        // Destroys the current SpeechRecognizer
        private void DestroySpeech()
        {
            // Cancels the running session but keeps the recognizer, unlike StopListening, which
            // destroys it and sets it to null.
            if (speech != null)
            {
                speech.Cancel();
            }
        }

        // Restarts by delay
        private void RestartSpeechDelayed()
        {
            // Posts the parameterless StartListening, so a delayed restart always mutes first and
            // cancels the old session.
            delayhandler.PostDelayed(new Java.Lang.Runnable(StartListening), delaybegin);
        }

        // Restarts speech recognition
        private void RestartSpeech()
        {
            StopListening();
            StartListening();
        }
        #endregion

        #region Start and Stop recognition

        // Starts the listener
        public void StartListening()
        {
            StartListening(false);
        }

        /// <summary>
        /// With unmute false it mutes and cancels the current session before starting. With unmute
        /// true it runs after the start phrase, when StopListening has already destroyed the
        /// recognizer, so SetupStuff builds a new one and sound stays on for the command.
        /// </summary>
        public void StartListening(bool unmute)
        {
            if (!unmute)
            {
                SetMuted(true);
            }
            startTime = JavaSystem.CurrentTimeMillis(); // Used for calculating the time used for SpeechRecognizer startup

            // This makes the first partial of a new session wait delaybegin ms before it is
            // compared with the start command.
            lastPartialResult = startTime;                                     // Reset lastpartialresult again

            if (speech == null || speechIntent == null || audioManager == null)
            {
                SetupStuff();   // Seutp all these vars
            }

            if (unmute)
            {
                SetMuted(false);
            }
            else
            {
                DestroySpeech();
            }

            speech.StartListening(speechIntent);
        }

        // Stops the listener
        public void StopListening()
        {

            if (speech != null)
            {
                // Destroy releases the recognizer, and setting it to null makes the next
                // StartListening create a new one.
                speech.StopListening();
                speech.Cancel();
                speech.Destroy();
                speech = null;
            }
        }

        // Method to mute audio, if supported, modified https://stackoverflow.com/questions/10893396/mute-notifications-sound-on-android
        internal void SetMuted(bool mute)
        {
            try
            {
                // Mute and Unmute through AdjustStreamVolume exist from API 23. Older versions use
                // SetStreamMute.
                if ((int)Build.VERSION.SdkInt >= 23)
                {
                    var direction = mute ? Adjust.Mute : Adjust.Unmute;
                    audioManager.AdjustStreamVolume(Stream.Music, direction, 0);
                }
                else
                {
                    if (mute != streamMuted)
                    {
                        audioManager.SetStreamMute(Stream.Music, mute);
                        streamMuted = mute;
                    }
                }
            }
            catch (System.Exception)
            {
                // Reached when SetMuted runs before SetupStuff, as on the first StartListening;
                // there is nothing to mute yet.
                if (audioManager == null)
                {
                    return;
                }

                // Fall back to unmuting
                if ((int)Build.VERSION.SdkInt >= 23)
                {
                    audioManager.AdjustStreamVolume(Stream.Music, Adjust.Unmute, 0);
                }
                else
                {
                    audioManager.SetStreamMute(Stream.Music, false);
                }
            }
        }
        #endregion

        #region Voice Recognition

        public void OnReadyForSpeech(Bundle @params)
        {
            if (wasrestarted)
            {
                wasrestarted = false;
            }

            hasBegin = true;
        }

        public void OnBeginningOfSpeech()
        {
        }

        // Unused callbacks
        public void OnBufferReceived(byte[] buffer)
        {

        }


        public void OnEndOfSpeech()
        {
        }

        public void OnError([GeneratedEnum] SpeechRecognizerError error)
        {
            // Time since the last StartListening, compared with delayundermida and delayovermida.
            long time = JavaSystem.CurrentTimeMillis() - startTime;

            // This is called quite regularly, if every time is undermida in the previous IF it just be called what startSpeech
            if (time < delayundermida && error == SpeechRecognizerError.NoMatch && !hasBegin)
            {
                return;
            }

            // If it did start or if time of speech if under over mida, than mute audio between modes, else bring sound back
            if (hasBegin && time < delayovermida)
            {
                SetMuted(true);
            }
            else
            {
                SetMuted(false);
            }

            // Clearing IsStarted drops a pending command, so the next session waits for the start
            // phrase again.
            voiceControl.IsStarted = false;

            // Restart the speech
            RestartSpeechDelayed();
        }

        // Unused callback
        public void OnEvent(int eventType, Bundle @params)
        {

        }

        public void OnPartialResults(Bundle partialResults)
        {
            // Partial results are only used to spot the start phrase. Once IsStarted is set, the
            // command is taken from OnResults.
            if (voiceControl.IsActive || voiceControl.TestModus)
            {
                if (voiceControl.IsStarted)
                {
                    return;
                }

                // Check if the results are actually good
                if (partialResults != null && partialResults.ContainsKey(SpeechRecognizer.ResultsRecognition) && partialResults.GetStringArrayList(SpeechRecognizer.ResultsRecognition) != null && partialResults.GetStringArrayList(SpeechRecognizer.ResultsRecognition).Count > 0 && !string.IsNullOrEmpty(partialResults.GetStringArrayList(SpeechRecognizer.ResultsRecognition)[0].Trim()))
                {
                    string tmp_partialresults = partialResults.GetStringArrayList(SpeechRecognizer.ResultsRecognition)[0];

                    // Every partial that is not compared resets the clock. Example: partials
                    // arriving 300 ms apart are never compared, and only one that comes more than
                    // 500 ms after the previous one is.
                    if (JavaSystem.CurrentTimeMillis() - lastPartialResult > delaybegin)
                    {
                        if (StartMatches(tmp_partialresults))
                        {
                            // IsStarted is set before the recognizer is destroyed. After
                            // delaydelay a new one starts unmuted for the command.
                            voiceControl.IsStarted = true;
                            StopListening();
                            delayhandler2.PostDelayed(new Java.Lang.Runnable(UnmuteAndStart), delaydelay);
                            return;
                        }
                        else
                        {
                            // It only needs to be refreshed once every whatever I put in the delaybegin
                            lastPartialResult = JavaSystem.CurrentTimeMillis();
                        }
                    }
                    else
                    {
                        // It only needs to be refreshed once every whatever I put in the delaybegin
                        lastPartialResult = JavaSystem.CurrentTimeMillis();
                    }
                }
                else
                {

                    // It only needs to be refreshed once every whatever I put in the delaybegin
                    lastPartialResult = JavaSystem.CurrentTimeMillis();
                }
            }
        }

        public void OnResults(Bundle results)
        {
            if (voiceControl.IsActive || voiceControl.TestModus)
            {
                // A final result without the start phrase is ignored, and listening restarts after
                // delaybegin.
                if (!voiceControl.IsStarted)
                {
                    RestartSpeechDelayed();
                    return;
                }

                // Reset first, so any failure below leaves the recognizer waiting for the start
                // phrase.
                voiceControl.IsStarted = false;
                // Using try catch because there COULD be a fatal error somewhere in the code below
                try
                {
                    // Unmute the audio
                    SetMuted(false);

                    // Check if the results are actually good
                    if (results == null || !results.ContainsKey(SpeechRecognizer.ResultsRecognition) || results.GetStringArrayList(SpeechRecognizer.ResultsRecognition) == null || results.GetStringArrayList(SpeechRecognizer.ResultsRecognition).Count <= 0 || string.IsNullOrEmpty(results.GetStringArrayList(SpeechRecognizer.ResultsRecognition)[0].Trim()))
                    {
                        // If they are not, then don't do anything and restart the speech (because the speech howeever didn't completely stop)
                        RestartSpeechDelayed();
                        return;
                    }

                    // If the code gets to this point, it has detected words that are spoken

                    string tmp_results = results.GetStringArrayList(SpeechRecognizer.ResultsRecognition)[0];

                    SpeakBack(tmp_results);

                    // Restart the speech once the answer has been spoken
                    StartListeningAfterSpeaking();
                }
                catch (System.Exception) // Catch a fatal error
                {
                    RestartSpeechDelayed(); // Restart the speech
                    return;
                }

            }
        }


        #endregion

        #region Helping functions

        /// <summary>
        /// Checks whether the text matches the start command
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private bool StartMatches(string text)
        {
            if (!string.IsNullOrEmpty(text) && !voiceControl.IsStarted)
            {
                // Whole-phrase, case-insensitive comparison. With StartCommand "Hello Panel",
                // "hello panel" matches but "hello panel please" does not.
                if (text.ToLower().Equals(voiceControl.StartCommand.ToLower())) return true;
            }
            return false;
        }


        private void SpeakBack(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // An empty answer speaks nothing.
                string answer = voiceControl.GetAnswerAndSendValue(false, text, string.Empty);
                Speak(answer);
            }
        }


        public void Speak(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                if ((int)Build.VERSION.SdkInt >= 21)
                {
                    // The four-argument overload exists from API 21. Flush drops anything still
                    // queued.
                    tts.Speak(text, QueueMode.Flush, null, null);
                }
                else
                {
                    tts.Speak(text, QueueMode.Flush, null);
                }
            }
        }

        /// <summary>
        /// Checks every 100 ms, without blocking the main thread, whether TextToSpeech still speaks,
        /// and starts listening once it has ended.
        /// </summary>
        private void StartListeningAfterSpeaking()
        {
            if (tts.IsSpeaking)
            {
                delayhandler.PostDelayed(new Java.Lang.Runnable(StartListeningAfterSpeaking), 100);
            }
            else
            {
                StartListening();
            }
        }

        public void OnRmsChanged(float rmsdB)
        {
        }
        #endregion

        #region IOnInitListener implementation

        /// <summary>
        /// The language is applied again once the engine has reported, on success and on error
        /// alike.
        /// </summary>
        public void OnInit([GeneratedEnum] OperationResult status)
        {
            if (status == OperationResult.Error)
            {
                tts.SetLanguage(Locale.Default);
            }
            if (status == OperationResult.Success)
            {
                tts.SetLanguage(Locale.Default);
            }
        }

        #endregion

        #region Delay helper functions

        /// <summary>
        /// Posted by OnPartialResults after the start phrase.
        /// </summary>
        private void UnmuteAndStart()
        {
            StartListening(true);
        }

        #endregion

    }
}
