// Stand-in for the game's shared core library (Hellmets.Core): plain replacement with simple rules, written from the client's calls.
using System;

namespace Hellmets.Core.ECS
{
    public class Simulation
    {
        public Simulation(Action<string> log, bool isServer, int tickRate)
        {
            Log = log ?? (_ => { });
            IsServer = isServer;
            TickRate = tickRate > 0 ? tickRate : 64;
        }

        public Action<string> Log { get; }
        public bool IsServer { get; }
        public int TickRate { get; }
    }
}

namespace Hellmets.Core.Simulation
{
    public class TickDriver
    {
        private float _accumulated;

        public TickDriver(int tickRate) { TickRate = tickRate; }

        public event Action<int, float> OnTick;
        public event Action<int, float> PostTick;
        public int TickRate { get; }
        public int CurrentTick { get; set; }
        public bool IsRunning { get; private set; }

        public void SetRunning(bool running) { IsRunning = running; if (!running) _accumulated = 0; }

        public void Update(float deltaTime)
        {
            if (!IsRunning) return;
            float step = 1f / TickRate;
            _accumulated += deltaTime;
            while (IsRunning && _accumulated >= step)
            {
                _accumulated -= step;
                OnTick?.Invoke(CurrentTick, step);
                PostTick?.Invoke(CurrentTick, step);
                CurrentTick++;
            }
        }
    }
}

namespace Hellmets.Core.Utils
{
    public static class Logger
    {
        private static Action<string> s_sink = Console.WriteLine;
        public static void SetSink(Action<string> sink) => s_sink = sink;
        public static void Log(string message) => s_sink?.Invoke(message);
    }
}
