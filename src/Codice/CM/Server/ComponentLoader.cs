/*
 * Builds named service instances from a LoaderConfig and then wires them together. Load first
 * creates one object per ObjectConfig by loading its assembly from the server directory. It then
 * applies each ChainConfig by handing the destination object to the source object's Chain method.
 * The finished map stays available through Components.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class ComponentLoader
    {
        public Dictionary<string, ICmService> Components
        {
            get
            {
                return mComponents;
            }
        }

        /// <summary>
        /// Components stays null until Load runs. Chaining must follow creation because every chain
        /// looks up both objects by name in the finished map.
        /// </summary>
        public void Load(LoaderConfig config)
        {
            mComponents = LoadComponents(config);

            mLog.InfoFormat("{0} components loaded", mComponents.Count);

            ChainObjects(config, mComponents);
        }

        void ChainObjects(
            LoaderConfig config, Dictionary<string, ICmService> objects)
        {
            if (config.Chains == null)
                return;

            foreach (ChainConfig ch in config.Chains)
            {
                ((IChain)objects[ch.SrcObject]).Chain(
                    objects[ch.DstObject], ch.InterfaceName);
            }
        }

        Dictionary<string, ICmService> LoadComponents(
            LoaderConfig config)
        {
            Dictionary<string, ICmService> result =
                new Dictionary<string, ICmService>();

            foreach (ObjectConfig item in config.Objects)
            {
                Assembly assembly = Assembly.LoadFrom(
                    Path.Combine(ServerPath.Get(), item.Assembly));

                // A duplicate Name throws from Dictionary.Add. A class that can't be found, or
                // that doesn't implement ICmService, is stored as null.
                result.Add(item.Name,
                    assembly.CreateInstance(item.ClassName) as ICmService);
            }

            return result;
        }

        Dictionary<string, ICmService> mComponents;

        private static readonly ILog mLog = LogManager.GetLogger(
          typeof(ComponentLoader));
    }
}
