// Stand-in for Outlook Redemption over an Exchange server: reads each mailbox from the folder
// EXCHANGE_STORE/<server>/<mailbox nickname>; subfolders are its mail folders, and each file in a folder
// is one hidden item of name=value lines. Only what DoNotArchiveChecker calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Redemption
{
    public enum rdoDefaultFolders { olFolderInbox = 6 }

    public class RDOSession
    {
        RDOFolder mailbox;

        public void LogonExchangeMailbox(string mailbox, string server)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("EXCHANGE_STORE"), server, mailbox);
            if (!Directory.Exists(path)) throw new Exception("Could not log on to mailbox " + mailbox + " on server " + server);
            this.mailbox = new RDOFolder(path, null);
        }

        /// <summary>
        /// The folder argument is ignored and the Inbox subfolder is always returned, whereas
        /// Redemption returns whichever default folder is asked for.
        /// </summary>
        public RDOFolder GetDefaultFolder(rdoDefaultFolders folder) => new RDOFolder(Path.Combine(mailbox.path, "Inbox"), mailbox);

        public void Logoff() { mailbox = null; }
    }

    public class RDOFolder
    {
        internal readonly string path;
        internal RDOFolder(string path, RDOFolder parent) { this.path = path; Parent = parent; }
        public string Name => Path.GetFileName(path);
        public RDOFolder Parent { get; }
        public IEnumerable<RDOFolder> Folders =>
            Directory.GetDirectories(path).OrderBy(d => d, StringComparer.Ordinal).Select(d => new RDOFolder(d, this));
        public IEnumerable<RDOMail> HiddenItems => Directory.GetFiles(path).Select(f => new RDOMail(f));
    }

    public class RDOMail
    {
        const int PR_MESSAGE_CLASS = 0x001A001F;
        // Named properties get tags 0x8000+n in the high word, n per distinct name, as the store assigns them.
        internal static readonly List<string> names = new List<string>();
        internal readonly Dictionary<int, string> fields = new Dictionary<int, string>();

        internal RDOMail(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                int equals = line.IndexOf('=');
                string name = line.Substring(0, equals);
                fields[name == "MessageClass" ? PR_MESSAGE_CLASS : Tag(name)] = line.Substring(equals + 1);
            }
        }

        static int Tag(string name)
        {
            if (!names.Contains(name)) names.Add(name);
            return (0x8000 + names.IndexOf(name)) << 16 | 0x001F;
        }

        public string MessageClass => fields[PR_MESSAGE_CLASS];
    }

    public class PropList
    {
        readonly int[] tags;
        internal PropList(IEnumerable<int> tags) { this.tags = tags.ToArray(); }
        public int Count => tags.Length;
        public int this[int index] => tags[index - 1];
    }

    public class NamedProperty
    {
        public object ID { get; internal set; }
    }

    public class MAPIUtils
    {
        public PropList HrGetPropList(RDOMail item, bool unicode) => new PropList(item.fields.Keys);

        /// <summary>
        /// The item is ignored and the tag is looked up in one list shared by all RDOMail objects,
        /// whereas Redemption resolves the tag through the item's own store.
        /// </summary>
        public NamedProperty GetNamesFromIDs(object item, int tag) => new NamedProperty { ID = RDOMail.names[(tag >> 16 & 0x7FFF)] };
    }

    public class SafeMailItem
    {
        public object Item { get; set; }
        public object get_Fields(int tag) => ((RDOMail)Item).fields[tag];
    }
}
