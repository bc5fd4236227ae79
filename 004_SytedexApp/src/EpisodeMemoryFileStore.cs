/*
 * Persists AgentEpisodeMemory as an indented JSON snapshot and reads it back. Save captures a
 * snapshot for a scenario and writes it to a uniquely named temporary file. It then swaps that
 * file over the destination, keeping the prior file as .bak. Load deserializes with the same
 * settings and rebuilds the memory through AgentEpisodeMemory.Restore against the expected
 * scenario. Both directions enforce a 4 MiB cap.
 */
using System;
using System.IO;
using System.Text;
using Sytedex.Social;
using Newtonsoft.Json;

namespace Sytedex.App
{
    public static class EpisodeMemoryFileStore
    {
        private const int MaximumBytes = 4 * 1024 * 1024;
        /// <summary>
        /// No embedded type names are written, nesting is capped at 16 levels, and any JSON member
        /// the snapshot type lacks makes deserialization throw.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new()
        {
            TypeNameHandling = TypeNameHandling.None,
            MaxDepth = 16,
            MissingMemberHandling = MissingMemberHandling.Error
        };

        public static void Save(string path, AgentEpisodeMemory memory, string scenarioId)
        {
            if (memory == null) throw new ArgumentNullException(nameof(memory));
            var snapshot = memory.Capture(scenarioId);
            AgentEpisodeMemory.Restore(snapshot, scenarioId); // verify before replacing prior data
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(snapshot, Formatting.Indented, Settings));
            if (bytes.Length > MaximumBytes) throw new InvalidDataException("Memory archive exceeds size limit.");
            string destination = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // A fresh GUID per call keeps concurrent saves apart, and CreateNew throws rather than
            // reuse an existing file.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush(true);
                }
                // File.Replace needs an existing destination, hence the Move branch for the first
                // save.
                if (File.Exists(destination))
                    File.Replace(temporary, destination, destination + ".bak");
                else File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        public static AgentEpisodeMemory Load(string path, string expectedScenario)
        {
            var info = new FileInfo(path);
            // Length is checked before reading, so a file over 4,194,304 bytes is never read as
            // text.
            if (info.Length > MaximumBytes) throw new InvalidDataException("Memory archive exceeds size limit.");
            var snapshot = JsonConvert.DeserializeObject<EpisodeMemorySnapshot>(File.ReadAllText(path), Settings);
            return AgentEpisodeMemory.Restore(snapshot, expectedScenario);
        }
    }
}
