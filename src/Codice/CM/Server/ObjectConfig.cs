/*
 * Serializable data classes that describe what the component loader builds. They say which class
 * to create from which assembly and under which name, which service names go with which objects,
 * and which objects are chained to which through a named interface. Each class has a parameterless
 * constructor next to its field-setting one.
 */
using System;

namespace Codice.CM.Server
{
    [System.Serializable]
    public class ObjectConfig
    {
        public string Name;
        public string Assembly;
        public string ClassName;

        public ObjectConfig()
        {
        }

        public ObjectConfig(string name,
            string assembly, string classname)
        {
            Name = name;
            Assembly = assembly;
            ClassName = classname;
        }
    }

    [System.Serializable]
    public class ServiceConfig
    {
        public string ObjectName;
        public string ServiceName;

        public ServiceConfig()
        {
        }

        public ServiceConfig(string objectname, string servicename)
        {
            ObjectName = objectname;
            ServiceName = servicename;
        }
    }

    [System.Serializable]
    public class ChainConfig
    {
        /// <summary>
        /// SrcObject and DstObject must match ObjectConfig Name values. The source object must
        /// implement IChain, because ComponentLoader casts it before calling Chain.
        /// </summary>
        public string SrcObject;
        public string DstObject;
        public string InterfaceName;

        public ChainConfig()
        {
        }

        public ChainConfig(string srcobject,
            string dstobject, string interfacename)
        {
            SrcObject = srcobject;
            DstObject = dstobject;
            InterfaceName = interfacename;
        }
    }

    [System.Serializable]
    public class LoaderConfig
    {
        public ObjectConfig[] Objects;
        public ServiceConfig[] Services;
        public ServiceConfig[] InternalServices;
        public ChainConfig[] Chains;
    }
}
