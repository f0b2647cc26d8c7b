// Stand-in for the game's shared core library (Hellmets.Core): networking, plain replacement over LiteNetLib.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using Hellmets.Core.Networking.Types.Lobby;
using Hellmets.Core.Networking.Types.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Hellmets.Core.Networking
{
    public sealed class StartGameMessage { public int StartTick { get; set; } }

    public sealed class HelloMessage
    {
        public int PlayerId { get; set; }
        public string MapName { get; set; }
        public World World { get; set; }
        public List<PlayerData> Players { get; set; }
        public int TickRate { get; set; }
    }

    public sealed class IntentMessage { public Intent Intent { get; set; } }

    public sealed class SnapshotMessage
    {
        public int Tick { get; set; }
        public World World { get; set; }
    }

    public sealed class MatchResultMessage
    {
        public byte WinnerId { get; set; }
        public EndGameReason Reason { get; set; }
        public PlayerScore[] Scores { get; set; }
    }

    public static class NetworkMessages
    {
        private static readonly Type[] MessageTypes = { typeof(StartGameMessage), typeof(HelloMessage), typeof(IntentMessage), typeof(SnapshotMessage), typeof(MatchResultMessage) };
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new CoreFieldsResolver() });

        public static byte[] Serialize(object message)
        {
            var text = new StringWriter();
            using (var writer = new JsonTextWriter(text))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("type");
                writer.WriteValue(message.GetType().Name);
                writer.WritePropertyName("json");
                Serializer.Serialize(writer, message);
                writer.WriteEndObject();
            }
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        public static object Deserialize(byte[] data)
        {
            using var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(data)));
            reader.Read(); reader.Read(); reader.Read();
            string name = (string)reader.Value;
            Type type = Array.Find(MessageTypes, t => t.Name == name) ?? throw new InvalidDataException("Unknown network message type: " + name);
            reader.Read(); reader.Read();
            return Serializer.Deserialize(reader, type);
        }

        // Core entity types travel field by field (public and private): their state lives in fields, and computed properties stay home.
        private sealed class CoreFieldsResolver : DefaultContractResolver
        {
            private static bool IsCore(Type type) => type.Namespace != null && type.Namespace.StartsWith("Hellmets.Core.ECS");

            protected override List<MemberInfo> GetSerializableMembers(Type type) => !IsCore(type) ? base.GetSerializableMembers(type)
                : type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(field => !typeof(Delegate).IsAssignableFrom(field.FieldType)).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                if (member is FieldInfo && IsCore(member.DeclaringType)) property.Readable = property.Writable = true;
                return property;
            }
        }
    }
}
