// Stand-in for the Discord Social SDK: plain in-memory replacement so the game's code runs without it.
using System;

namespace Discord.Sdk
{
    public enum ActivityTypes { Playing = 0, Streaming = 1, Listening = 2, Watching = 3, CustomStatus = 4, Competing = 5 }

    public class Activity
    {
        private ActivityTypes _type;
        private string _details;
        private string _state;
        public void SetType(ActivityTypes type) => _type = type;
        public void SetDetails(string details) => _details = details;
        public void SetState(string state) => _state = state;
        public ActivityTypes Type() => _type;
        public string Details() => _details;
        public string State() => _state;
    }

    public class ClientResult
    {
        private readonly string _error;
        public ClientResult(string error) { _error = error ?? string.Empty; }
        public bool Successful() => _error.Length == 0;
        public string Error() => _error;
    }

    public class Client
    {
        public delegate void UpdateRichPresenceCallback(ClientResult result);

        // Stand-in only: the activity of the last successful UpdateRichPresence (process-wide).
        public static Activity LastActivity;

        private ulong _applicationId;

        public void SetApplicationId(ulong applicationId) => _applicationId = applicationId;

        // The callback runs at once on the calling thread (no SynchronizationContext hop).
        public void UpdateRichPresence(Activity activity, UpdateRichPresenceCallback callback)
        {
            if (_applicationId == 0) { callback?.Invoke(new ClientResult("application id is not set")); return; }
            LastActivity = activity;
            callback?.Invoke(new ClientResult(null));
        }
    }
}
