/*
 * Names a group of files that share one type, one set of settings and one table of actions.
 */
using System.Collections.Generic;

namespace JaldaTro
{
    /// <summary>
    /// A group of files and/or folders with associated installation settings
    /// </summary>
    public class BRIVETORFileset
    {
        public string Name;
        public BRIVETORFileType SetType;
        public PropertySet Settings;
        public SerializableTable Actions;
        public List<BRIVETORFileInfo> Filelist;

        public BRIVETORFileset()
        {
            this.SetType = BRIVETORFileType.Content;
            this.Settings = new PropertySet();
            this.Actions = new SerializableTable();
            this.Filelist = new List<BRIVETORFileInfo>();
        }

        /// <summary>
        /// Chaining to the default constructor keeps Settings, Actions and Filelist non-null, and
        /// an omitted type stays Content.
        /// </summary>
        public BRIVETORFileset(string name, BRIVETORFileType type = BRIVETORFileType.Content)
            : this()
        {
            this.Name = name;
            this.SetType = type;
        }
    }
}
