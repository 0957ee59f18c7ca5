// A plain stand-in for BizTalk Server's object models (ExplorerOM, ApplicationDeployment and
// Operations), so that BTSZap runs where there is no BizTalk Server. It is no part of BizTalk:
// it holds only the types and members that BTSZap calls. Its management database is an XML file,
// <DBServer>/<DBName>.xml: applications with their status, resources and running instances, one
// of them the default application, and hosts with their type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.BizTalk.ApplicationDeployment.Engine;
using Microsoft.BizTalk.ExplorerOM;

namespace Microsoft.BizTalk.ApplicationDeployment.Engine
{
    /// <summary>
    /// The management database file. It is read anew whenever the code asks, and each save
    /// applies its own change to the file as it is then, so the object models don't undo each
    /// other's changes.
    /// </summary>
    internal static class ManagementDb
    {
        internal static string PathOf(string server, string database)
        {
            return Path.Combine(server, database + ".xml");
        }

        internal static XElement Read(string path)
        {
            return XDocument.Load(path).Root;
        }

        internal static void Update(string path, Action<XElement> change)
        {
            XDocument doc = XDocument.Load(path);
            change(doc.Root);
            doc.Save(path);
        }

        internal static XElement Application(XElement db, string name)
        {
            XElement application = db.Elements("Application").FirstOrDefault(a => (string)a.Attribute("Name") == name);
            if (application == null)
            {
                throw new ArgumentException("No application named " + name);
            }
            return application;
        }
    }
}

namespace Microsoft.BizTalk.ExplorerOM
{
    public enum HostType
    {
        InProcess = 1,
        Isolated = 2
    }

    public enum ApplicationStopOption
    {
        StopAll
    }

    public class Host
    {
        public string Name { get; internal set; }
        public HostType Type { get; internal set; }
    }

    public class Application
    {
        private readonly BtsCatalogExplorer explorer;

        internal Application(BtsCatalogExplorer explorer, string name)
        {
            this.explorer = explorer;
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Stops in memory only: SaveChanges records it.
        /// </summary>
        public void Stop(ApplicationStopOption option)
        {
            explorer.stopped.Add(Name);
        }
    }

    public class BtsCatalogExplorer
    {
        private readonly string path;
        internal readonly List<string> stopped = new List<string>();

        internal BtsCatalogExplorer(string path)
        {
            this.path = path;
        }

        public Application DefaultApplication
        {
            get
            {
                XElement application = ManagementDb.Read(path).Elements("Application").First(a => (bool?)a.Attribute("Default") == true);
                return new Application(this, (string)application.Attribute("Name"));
            }
        }

        /// <summary>
        /// Keyed by name: an unknown name throws.
        /// </summary>
        public IDictionary<string, Application> Applications
        {
            get
            {
                return ManagementDb.Read(path).Elements("Application").Select(a => new Application(this, (string)a.Attribute("Name"))).ToDictionary(a => a.Name);
            }
        }

        public IEnumerable<Host> Hosts
        {
            get
            {
                return ManagementDb.Read(path).Elements("Host").Select(h => new Host { Name = (string)h.Attribute("Name"), Type = (HostType)Enum.Parse(typeof(HostType), (string)h.Attribute("Type")) }).ToList();
            }
        }

        public void SaveChanges()
        {
            ManagementDb.Update(path, db =>
            {
                foreach (string name in stopped)
                {
                    ManagementDb.Application(db, name).SetAttributeValue("Status", "Stopped");
                }
            });
            stopped.Clear();
        }
    }
}

namespace Microsoft.BizTalk.ApplicationDeployment
{
    public class Resource
    {
        public string ResourceType { get; internal set; }
        public string Luid { get; internal set; }
    }

    public class Application
    {
        internal Application(XElement application)
        {
            Name = (string)application.Attribute("Name");
            ResourceCollection = application.Elements("Resource").Select(r => new Resource { ResourceType = (string)r.Attribute("Type"), Luid = (string)r.Attribute("Luid") }).ToList();
        }

        internal string Name { get; private set; }

        public ICollection<Resource> ResourceCollection { get; private set; }

        /// <summary>
        /// The stand-in's MSI: a plain listing of the exported resources, one a line.
        /// </summary>
        public void Export(string packagePath, ICollection<Resource> resources)
        {
            File.WriteAllLines(packagePath, resources.Select(r => r.ResourceType + " " + r.Luid));
        }
    }

    public class ApplicationCollection
    {
        private readonly Group group;

        internal ApplicationCollection(Group group)
        {
            this.group = group;
        }

        public Application this[string name]
        {
            get { return new Application(ManagementDb.Application(ManagementDb.Read(group.Path), name)); }
        }

        /// <summary>
        /// Removed from the database at Commit.
        /// </summary>
        public void Remove(Application application)
        {
            group.removed.Add(application.Name);
        }
    }

    public class Group
    {
        private BtsCatalogExplorer catalogExplorer;
        internal readonly List<string> removed = new List<string>();

        public Group()
        {
            Applications = new ApplicationCollection(this);
        }

        public string DBServer { get; set; }
        public string DBName { get; set; }

        internal string Path
        {
            get { return ManagementDb.PathOf(DBServer, DBName); }
        }

        public BtsCatalogExplorer CatalogExplorer
        {
            get
            {
                if (catalogExplorer == null)
                {
                    catalogExplorer = new BtsCatalogExplorer(Path);
                }
                return catalogExplorer;
            }
        }

        public ApplicationCollection Applications { get; private set; }

        public void Commit()
        {
            ManagementDb.Update(Path, db =>
            {
                foreach (string name in removed)
                {
                    ManagementDb.Application(db, name).Remove();
                }
            });
            removed.Clear();
        }
    }
}

namespace Microsoft.BizTalk.Operations
{
    public class FilterValue
    {
        public string Value { get; set; }
    }

    public class InstanceFilter
    {
        public InstanceFilter()
        {
            Application = new FilterValue();
        }

        public FilterValue Application { get; private set; }
    }

    public class OperationsGroup : IDisposable
    {
        private readonly string path;

        public OperationsGroup(string server, string database)
        {
            path = ManagementDb.PathOf(server, database);
        }

        /// <summary>
        /// Terminates the running instances of the filter's application.
        /// </summary>
        public void TerminateInstances(InstanceFilter filter)
        {
            ManagementDb.Update(path, db => ManagementDb.Application(db, filter.Application.Value).Elements("Instance").Remove());
        }

        public void Dispose()
        {
        }
    }
}
