// Stand-in for the OrigoDB.Core engine library (no registry serves it): an engine keeping a model
// in memory and every command in a journal file, replayed when the same location is loaded again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace OrigoDB.Core
{
    [Serializable]
    public class JournalEntry
    {
        public long Id { get; set; }
    }

    [Serializable]
    public class JournalEntry<T> : JournalEntry
    {
        public T Item { get; set; }
    }

    /// <summary>The journal of executed commands, in memory and in a file, with ids 1, 2, 3…</summary>
    public class CommandJournal
    {
        private readonly List<JournalEntry<Command>> _entries = new List<JournalEntry<Command>>();
        private readonly FileStream _file;

        internal CommandJournal(string path)
        {
            _file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            var formatter = new BinaryFormatter();
            while (_file.Position < _file.Length)
                _entries.Add((JournalEntry<Command>) formatter.Deserialize(_file));
        }

        public long LastEntryId
        {
            get { lock (_entries) return _entries.Count == 0 ? 0 : _entries[_entries.Count - 1].Id; }
        }

        internal IEnumerable<JournalEntry<Command>> Entries { get { return _entries; } }

        public IEnumerable<JournalEntry<Command>> GetEntriesFrom(long id)
        {
            lock (_entries) return _entries.Where(e => e.Id >= id).ToList();
        }

        /// <summary>Same entries as <see cref="GetEntriesFrom"/>, as the store hands them out.</summary>
        public IEnumerable<JournalEntry> GetJournalEntriesFrom(long id)
        {
            return GetEntriesFrom(id).Cast<JournalEntry>();
        }

        internal JournalEntry<Command> Prepare(Command command, out byte[] bytes)
        {
            var entry = new JournalEntry<Command> {Id = LastEntryId + 1, Item = command};
            var buffer = new MemoryStream();
            new BinaryFormatter().Serialize(buffer, entry);
            bytes = buffer.ToArray();
            buffer.Position = 0;
            // the copy that is run, so the model holds what a replay of the journal gives, not the caller's objects
            return (JournalEntry<Command>) new BinaryFormatter().Deserialize(buffer);
        }

        internal void Append(JournalEntry<Command> entry, byte[] bytes)
        {
            lock (_entries)
            {
                _file.Write(bytes, 0, bytes.Length);
                _file.Flush(true);
                _entries.Add(entry);
            }
        }

        internal void Close()
        {
            _file.Dispose();
        }
    }

    public class Kernel
    {
        internal Kernel(CommandJournal journal)
        {
            CommandJournal = journal;
            Store = journal;
        }

        public CommandJournal CommandJournal { get; private set; }
        public CommandJournal Store { get; private set; }
    }

    public class Engine
    {
        private readonly Model _model;
        private readonly object _lock = new object();

        private Engine(Model model, CommandJournal journal, EngineConfiguration configuration)
        {
            _model = model;
            Kernel = new Kernel(journal);
            Configuration = configuration;
        }

        public Kernel Kernel { get; private set; }
        public EngineConfiguration Configuration { get; private set; }

        /// <summary>Opens the model at location, replaying its journal, or creates an empty one.</summary>
        public static Engine LoadOrCreate(string location, Type modelType, EngineConfiguration configuration = null)
        {
            Directory.CreateDirectory(location);
            var journal = new CommandJournal(Path.Combine(location, "journal.bin"));
            var model = (Model) Activator.CreateInstance(modelType, true);
            foreach (var entry in journal.Entries) entry.Item.Execute(model);
            model.SnapshotRestored();
            return new Engine(model, journal, configuration ?? new EngineConfiguration());
        }

        public object Execute(Command command)
        {
            lock (_lock)
            {
                byte[] bytes;
                var entry = Kernel.CommandJournal.Prepare(command, out bytes);
                var result = entry.Item.Execute(_model);
                Kernel.CommandJournal.Append(entry, bytes);
                return result;
            }
        }

        public object Execute(Query query)
        {
            lock (_lock) return query.Execute(_model);
        }

        public T Execute<M, T>(Func<M, T> query) where M : Model
        {
            lock (_lock) return query((M) _model);
        }

        public void Close()
        {
            Kernel.CommandJournal.Close();
        }
    }
}
