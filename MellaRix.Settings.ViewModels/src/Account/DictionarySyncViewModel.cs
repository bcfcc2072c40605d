/*
 * Holds three dictionary-sync switches, a master one and two subordinate ones for the personal
 * dictionary and common phrases, read from and written to a settings snapshot through injected
 * delegates run on the thread pool. LoadAsync fills the switches and marks the model loaded;
 * SetAsync writes a one-key patch under dictionarySync and applies the snapshot the write returns.
 * Editing is allowed only when loaded and not busy, and the subordinate switches are editable, and
 * shown checked, only while the master is on. Each public path calls Notify, so bound toggles snap
 * back to the stored values when a change is refused or fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using MellaRix.Settings.ViewModels.Base;
using MellaRix.Settings.ViewModels.CommonPhrases;
using MellaRix.Settings.ViewModels.Ipc;
using MellaRix.Settings.ViewModels.Track;

namespace MellaRix.Settings.ViewModels.Account
{
    public enum SyncPreference
    {
        Master,
        PersonalDictionary,
        CommonPhrase
    }

    public sealed class DictionarySyncViewModel : ObservableObject
    {
        private readonly Func<IDictionary<string, object>> read;
        /// <summary>
        /// Takes a patch and returns the updated full snapshot, which is applied as is.
        /// </summary>
        private readonly Func<IDictionary<string, object>, IDictionary<string, object>> write;
        private readonly Action<Exception> logError;
        private readonly Action<string, string> trackSink;
        private bool busy;
        private bool loaded;
        private bool enabled = true;
        private bool personalEnabled = true;
        private bool commonPhraseEnabled = true;
        public bool Enabled => enabled;
        public bool PersonalEnabled => personalEnabled;
        public bool CommonPhraseEnabled => commonPhraseEnabled;
        /// <summary>
        /// A subordinate switch reads as unchecked whenever the master is off, while its stored
        /// value is kept.
        /// </summary>
        public bool CommonPhraseChecked => enabled && commonPhraseEnabled;
        public bool CanEditCommonPhrase => CanEdit && enabled;
        public bool PersonalChecked => enabled && personalEnabled;
        /// <summary>
        /// False before the first successful load, during any read or write, and after a failed
        /// write whose re-read also failed.
        /// </summary>
        public bool CanEdit => loaded && !busy;
        public bool CanEditPersonal => CanEdit && enabled;

        public DictionarySyncViewModel(
            ISettingsClient client,
            Action<Exception> logError = null,
            Action<string,string> trackSink = null)
            : this(client.GetSnapshot, client.ApplyPatch, logError, trackSink)
        {
        }

        public DictionarySyncViewModel(
            Func<IDictionary<string, object>> read,
            Func<IDictionary<string, object>, IDictionary<string, object>> write,
            Action<Exception> logError = null,
            Action<string,string> trackSink = null)
        {
            this.read = read ?? throw new ArgumentNullException(nameof(read));
            this.write = write ?? throw new ArgumentNullException(nameof(write));
            this.logError = logError;
            this.trackSink = trackSink;
        }

        public async Task LoadAsync()
        {
            // A call made while another read or write is running is dropped.
            if (busy) return;
            busy = true; Notify();
            // loaded is set only after Apply found all three flags; a snapshot missing any of them
            // throws and is logged.
            try { Apply(await Task.Run(read)); loaded = true; }
            catch (Exception ex) { logError?.Invoke(ex); }
            finally { busy = false; Notify(); }
        }

        /// <summary>
        /// true selects the personal-dictionary switch and false selects the master switch; neither
        /// is the new value.
        /// </summary>
        public Task SetAsync(bool personal, bool value) => SetAsync(personal ? SyncPreference.PersonalDictionary : SyncPreference.Master, value);

        public async Task SetAsync(SyncPreference preference, bool value)
        {
            if (!Enum.IsDefined(typeof(SyncPreference), preference)) throw new ArgumentOutOfRangeException(nameof(preference));
            // Refused requests, including subordinate changes while the master is off, only
            // re-notify so a bound toggle returns to the stored value.
            if (!CanEdit || (preference != SyncPreference.Master && !enabled)) { Notify(); return; }
            bool current = preference == SyncPreference.Master ? enabled : preference == SyncPreference.PersonalDictionary ? personalEnabled : commonPhraseEnabled;
            if (value == current) { Notify(); return; }
            busy = true; Notify();
            bool saved = false;
            try
            {
                // Example: turning common phrases off sends { dictionarySync: {
                // commonPhraseEnabled: false } }.
                var patch = new Dictionary<string, object> { {
                    "dictionarySync",
                    new Dictionary<string, object> {
                        { preference == SyncPreference.Master ? "enabled" : preference == SyncPreference.PersonalDictionary ? "personalDictionaryEnabled" : "commonPhraseEnabled", value }
                    } } };
                Apply(await Task.Run(() => write(patch))); saved = true;
            }
            catch (Exception ex)
            {
                logError?.Invoke(ex);
                // After a failed write the values are re-read so the view shows what the settings
                // hold; if that also fails, loaded is cleared and editing stays off until
                // LoadAsync succeeds.
                try { Apply(await Task.Run(read)); }
                catch (Exception inner) { loaded = false; logError?.Invoke(inner); }
            }
            finally { busy = false; Notify(); }
            // Reported after busy is cleared, only for a saved common-phrase change, with old and
            // new values as "1" or "0"; turning it on reports "0" then "1".
            if (saved && preference == SyncPreference.CommonPhrase) SettingSwitchTracker.Report(trackSink, "data_sync", "common_phrase_sync", string.Empty, current ? "1" : "0", value ? "1" : "0");
        }

        private void Apply(IDictionary<string, object> snapshot)
        {
            // All three keys must be present as booleans; any gap throws instead of applying a
            // partial update, so the old values stay.
            if (snapshot is not null
                && snapshot.TryGetValue("dictionarySync", out object section)
                && section is IDictionary<string, object> values
                && values.TryGetValue("enabled", out object master)
                && master is bool masterBool
                && values.TryGetValue("personalDictionaryEnabled", out object personal)
                && personal is bool personalBool
                && values.TryGetValue("commonPhraseEnabled", out object common)
                && common is bool commonBool)
            {
                enabled = masterBool;
                personalEnabled = personalBool;
                commonPhraseEnabled = commonBool;
                return;
            }
            throw new InvalidOperationException("Dictionary sync preferences unavailable");
        }

        private void Notify() { OnPropertyChanged(nameof(Enabled)); OnPropertyChanged(nameof(PersonalEnabled)); OnPropertyChanged(nameof(PersonalChecked)); OnPropertyChanged(nameof(CommonPhraseEnabled)); OnPropertyChanged(nameof(CommonPhraseChecked)); OnPropertyChanged(nameof(CanEditCommonPhrase)); OnPropertyChanged(nameof(CanEdit)); OnPropertyChanged(nameof(CanEditPersonal)); }
    }
}
