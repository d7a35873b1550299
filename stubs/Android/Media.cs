// Stands in for Android.Media, Android.Speech, Android.Hardware of Mono.Android: audio, speech and camera devices the host does not have, kept as plain state.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Media
{
    public class AudioManager : Java.Lang.Object
    {
        public readonly HashSet<Stream> Muted = new HashSet<Stream>();

        public void AdjustStreamVolume(Stream streamType, Adjust direction, int flags)
        {
            lock (Muted)
                if (direction == Adjust.Mute) Muted.Add(streamType);
                else if (direction == Adjust.Unmute) Muted.Remove(streamType);
        }

        public void SetStreamMute(Stream streamType, bool state) => AdjustStreamVolume(streamType, state ? Adjust.Mute : Adjust.Unmute, 0);
    }

    public enum Stream { Music = 3, Alarm = 4 }

    public enum Adjust { Mute = -100, Unmute = 100 }

    public enum Tone { CdmaAlertCallGuard = 93 }

    public class ToneGenerator : Java.Lang.Object
    {
        public ToneGenerator(Stream streamType, int volume) { }

        public bool StartTone(Tone toneType, int durationMs)
        {
            Console.WriteLine("Tone: " + toneType);
            return true;
        }
    }
}

namespace Android.Speech
{
    public interface IRecognitionListener
    {
        void OnBeginningOfSpeech();
        void OnBufferReceived(byte[] buffer);
        void OnEndOfSpeech();
        void OnError(SpeechRecognizerError error);
        void OnEvent(int eventType, Bundle @params);
        void OnPartialResults(Bundle partialResults);
        void OnReadyForSpeech(Bundle @params);
        void OnResults(Bundle results);
        void OnRmsChanged(float rmsdB);
    }

    public enum SpeechRecognizerError { NoMatch = 7 }

    public static class RecognizerIntent
    {
        public const string ExtraCallingPackage = "calling_package";
        public const string ExtraLanguage = "android.speech.extra.LANGUAGE";
        public const string ExtraLanguageModel = "android.speech.extra.LANGUAGE_MODEL";
        public const string ExtraMaxResults = "android.speech.extra.MAX_RESULTS";
        public const string ExtraPartialResults = "android.speech.extra.PARTIAL_RESULTS";
        public const string LanguageModelFreeForm = "free_form";
    }

    /// <summary>
    /// The recognition service hears what a run says (Host.Say): the recognizer that listens, or the next one to
    /// listen, takes the oldest phrase not yet heard and, after SpeakingMillis, reports it as partial result and then,
    /// still listening, as final result, which ends its session. Results come on the UI thread.
    /// </summary>
    public class SpeechRecognizer : Java.Lang.Object
    {
        public const string ResultsRecognition = "results_recognition";
        public static int SpeakingMillis = 600;
        static readonly Queue<string> phrases = new Queue<string>();
        static SpeechRecognizer current;
        int session;
        bool hearing;

        public static bool IsRecognitionAvailable(Context context) => true;
        public static SpeechRecognizer CreateSpeechRecognizer(Context context) => new SpeechRecognizer();

        public IRecognitionListener Listener { get; private set; }
        public bool Listening { get; private set; }

        public void SetRecognitionListener(IRecognitionListener listener) => Listener = listener;

        public void StartListening(Intent recognizerIntent)
        {
            Listening = true;
            session++;
            current = this;
            Host.Post(() => Listener?.OnReadyForSpeech(new Bundle()));
            Host.Post(Hear);
        }

        public void StopListening() => Listening = false;
        public void Cancel() => Listening = false;
        public void Destroy() => Listening = false;

        internal static void Say(string phrase)
        {
            lock (phrases) phrases.Enqueue(phrase);
            Host.Post(() => current?.Hear());
        }

        void Hear()
        {
            string phrase;
            lock (phrases)
            {
                if (!Listening || hearing || phrases.Count == 0) return;
                phrase = phrases.Dequeue();
            }
            hearing = true;
            int heard = session;
            var results = new Bundle();
            results.Put(ResultsRecognition, new List<string> { phrase });
            Host.PostDelayed(() =>
            {
                hearing = false;
                if (Listening && session == heard) Listener.OnPartialResults(results);
                if (!Listening || session != heard) return;
                Listening = false;
                Listener.OnResults(results);
            }, SpeakingMillis);
        }
    }
}

namespace Android.Speech.Tts
{
    /// <summary>Speech output goes to the console and to Host.Spoken.</summary>
    public class TextToSpeech : Java.Lang.Object
    {
        public TextToSpeech(Context context, IOnInitListener listener, string engine) => Host.Post(() => listener.OnInit(OperationResult.Success));

        public bool IsSpeaking => false;

        public void SetLanguage(Java.Util.Locale loc) { }

        public void Shutdown() { }

        public OperationResult Speak(string text, QueueMode queueMode, Bundle @params, string utteranceId)
        {
            Console.WriteLine("Speak: " + text);
            lock (Host.Spoken) Host.Spoken.Add(text);
            return OperationResult.Success;
        }

        public OperationResult Speak(string text, QueueMode queueMode, IDictionary<string, string> @params) => Speak(text, queueMode, null, null);

        public interface IOnInitListener
        {
            void OnInit(OperationResult status);
        }
    }

    public enum OperationResult { Error = -1, Success = 0 }

    public enum QueueMode { Flush = 0, Add = 1 }
}

namespace Android.Hardware
{
    /// <summary>A camera whose flash is only a mode string.</summary>
    public class Camera : Java.Lang.Object
    {
        Parameters parameters = new Parameters();

        public bool Previewing { get; private set; }

        public static Camera Open() => new Camera();

        public Parameters GetParameters() => new Parameters { FlashMode = parameters.FlashMode };
        public void SetParameters(Parameters p) => parameters = p;
        public void StartPreview() => Previewing = true;
        public void StopPreview() => Previewing = false;
        public void Release() => Previewing = false;

        public class Parameters : Java.Lang.Object
        {
            public const string FlashModeOff = "off";
            public const string FlashModeOn = "on";
            public const string FlashModeTorch = "torch";

            public string FlashMode { get; set; } = FlashModeOff;
            public IList<string> SupportedFlashModes { get; } = new[] { FlashModeOff, FlashModeOn, FlashModeTorch };
        }
    }
}
