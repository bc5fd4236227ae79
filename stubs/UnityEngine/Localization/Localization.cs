// Stand-in for Unity's Localization package: two locales, English ("en") and Korean ("ko"), an
// initialisation that is already done, and string tables as plain data that the host fills.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // A finished operation: yielded from a coroutine it resumes on the next step.
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        public bool IsDone => true;

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext() => false;

        void IEnumerator.Reset()
        {
        }
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        internal string code;

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier { code = code };
    }

    public class Locale : ScriptableObject
    {
        internal LocaleIdentifier identifier;
    }
}

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        Locale GetLocale(LocaleIdentifier id);
    }

    public class LocalizationSettings : ScriptableObject
    {
        sealed class Locales : ILocalesProvider
        {
            internal readonly List<Locale> all = new List<Locale>
            {
                new Locale { name = "English (en)", identifier = "en" },
                new Locale { name = "Korean (ko)", identifier = "ko" }
            };

            // An unknown code gives null.
            public Locale GetLocale(LocaleIdentifier id) => all.Find(l => l.identifier.code == id.code);
        }

        static readonly Locales Available = new Locales();

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation => default;

        public static ILocalesProvider AvailableLocales => Available;

        public static Locale SelectedLocale { get; set; } = Available.all[0];
    }
}

namespace UnityEngine.Localization.Tables
{
    public abstract class LocalizationTable : ScriptableObject
    {
    }

    public abstract class TableEntry
    {
    }

    public abstract class DetailedLocalizationTable<TEntry> : LocalizationTable, IEnumerable<KeyValuePair<long, TEntry>>
        where TEntry : TableEntry
    {
        // The table asset's content in Unity; here what the host puts in (EngineHost.SetTableEntry).
        readonly SortedDictionary<long, TEntry> _entries = new SortedDictionary<long, TEntry>();

        public TEntry GetEntry(long keyId) => _entries.TryGetValue(keyId, out var entry) ? entry : null;

        internal void SetEntry(long keyId, TEntry entry) => _entries[keyId] = entry;

        public IEnumerator<KeyValuePair<long, TEntry>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class StringTableEntry : TableEntry
    {
        public string Value { get; set; }
    }

    public class StringTable : DetailedLocalizationTable<StringTableEntry>
    {
    }
}

namespace UnityEngine
{
    // Host API: the player fills a table as the table asset's content fills it in Unity.
    public static partial class EngineHost
    {
        public static void SetTableEntry(UnityEngine.Localization.Tables.StringTable table, long keyId, string value) =>
            table.SetEntry(keyId, new UnityEngine.Localization.Tables.StringTableEntry { Value = value });
    }
}
