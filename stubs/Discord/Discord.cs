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

    // The stand-in has no failure: every update succeeds.
    public class ClientResult
    {
        public bool Successful() => true;
    }

    public class Client
    {
        public delegate void UpdateRichPresenceCallback(ClientResult result);

        // Stand-in only: the activity of the last UpdateRichPresence (process-wide).
        public static Activity LastActivity;

        public void SetApplicationId(ulong applicationId) { }

        // Takes the id it is given and sets the presence; the callback runs at once on the calling thread.
        public void UpdateRichPresence(Activity activity, UpdateRichPresenceCallback callback)
        {
            LastActivity = activity;
            callback?.Invoke(new ClientResult());
        }
    }
}
