/*
 * Builds the list of event sources to trace from XML meta files. Each file is loaded and, when a
 * schema file sits in the same folder, validated against it; each EventSource element then becomes
 * a source with a name and a level. After all files are read, the sources are reduced to one per
 * name. The default constructor reads every .Xml file of the common program files meta folder and
 * finds none if that folder is missing. Parse and schema errors come out as
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Microsoft.Diagnostics.Tracing;
using Siemens.Automation.Tracing.ETW.EventCollector.Communication.Logging;
using Siemens.Automation.Tracing.ETW.EventCollector.Logic;


namespace Siemens.Automation.Tracing.ETW.EventCollector.ServiceHost.Configuration
{
    internal class TraceConfiguration : ITraceConfiguration
    {
        // Siemens tracing to common application data folder of ETWEventCollector.
        string ITraceConfiguration.TraceFilePath { get { return Constants.CommonApplicationDataETWEventCollectorPath; } }
        /// <summary>
        /// Filled by the constructors and then replaced by its de-duplicated copy;
        /// GetTracingEventProviders hands out this list itself.
        /// </summary>
        private List<TracingEventSource> m_TracingEventProvidersList = new List<TracingEventSource>();
        internal TraceConfiguration()
        {
            if (Directory.Exists(Constants.CommonProgramFilesETWEventCollectorMetaPath))
            {
                string[] configurationFiles = Directory.GetFiles(Constants.CommonProgramFilesETWEventCollectorMetaPath, "*.Xml");
                LogProvider.Log.Info(string.Format("Parsing configuration xmls {0}.", configurationFiles.Length));
                ReadTraceInfosFromAllXmlFiles(configurationFiles);
                LogProvider.Log.Info(string.Format("Parsing configuration xmls completed, event providers count = {0}.", m_TracingEventProvidersList.Count));
            }
        }
        /// <summary>
        /// Reads the given files without checking that they exist; a missing file fails in
        /// XmlReader.Create with an exception that is not wrapped.
        /// </summary>
        internal TraceConfiguration(string[] configurationXmlFilePaths)
        {
            ReadTraceInfosFromAllXmlFiles(configurationXmlFilePaths);
        }

        IEnumerable<TracingEventSource> ITraceConfiguration.GetTracingEventProviders()
        {
            return m_TracingEventProvidersList;
        }

        private void ReadTraceInfosFromAllXmlFiles(string[] configurationFiles)
        {
            // Files are read in array order, and Distinct keeps the first source seen for each
            // name, so a name found in two files takes its level from the earlier file.
            foreach (string configFile in configurationFiles)
            {
                ReadMetaInfo(configFile);
            }
            // remove EventSources with different level but same name
            m_TracingEventProvidersList = m_TracingEventProvidersList.Distinct(new TracingEventSourceComparer()).ToList();
        }

        private void ReadMetaInfo(string filePath)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(filePath))
                {
                    XDocument document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
                    string metaXsdFile = Path.Combine(Path.GetDirectoryName(filePath), Constants.MetaXsdFileName);
                    // Validation runs before any element is read, so an invalid file adds nothing,
                    // while files read before it keep their sources.
                    ValidateMeta(document, metaXsdFile);
                    if (document.Root != null)
                    {
                        XName metaEventSourcesName = XName.Get("EventSources", Constants.MetaNamespaceName);
                        XName metaEventSourceName = XName.Get("EventSource", Constants.MetaNamespaceName);

                        // Only EventSource children of the root's EventSources element in the meta
                        // namespace are read; elements outside that namespace are ignored, and a
                        // file without that element adds no source.
                        IEnumerable<XElement> metaEventSources = document.Root.Element(metaEventSourcesName)?.Elements(metaEventSourceName) ?? Enumerable.Empty<XElement>();

                        foreach (XElement element in metaEventSources)
                        {
                            TracingEventSource newMetaEventSource = new TracingEventSource(GetTraceEventName(element), GetTraceEventLevel(element));
                            m_TracingEventProvidersList.Add(newMetaEventSource);
                        }
                    }
                }
            }
            catch (XmlException ex) { throw new InvalidOperationException("Error reading XML file.", ex); }
            catch (XmlSchemaException ex) { throw new InvalidOperationException("Error reading XML file. Xml is not valid", ex); }
        }

        /// <summary>
        /// Skips validation when the schema file is absent. With a null handler, Validate throws an
        /// XmlSchemaValidationException on the first error, which ReadMetaInfo catches as
        /// XmlSchemaException.
        /// </summary>
        private void ValidateMeta(XDocument document, string schemaFilePath)
        {
            if (File.Exists(schemaFilePath))
            {
                XmlSchemaSet schemaSet = new XmlSchemaSet();
                using (XmlReader reader = XmlReader.Create(schemaFilePath))
                {
                    schemaSet.Add(Constants.MetaNamespaceName, reader);
                    document.Validate(schemaSet, null);
                }
            }
        }

        private string GetTraceEventName(XElement element)
        {
            // Null when the attribute is missing.
            return element.Attribute("name")?.Value;
        }

        private TraceEventLevel GetTraceEventLevel(XElement element)
        {
            // This TryParse is case-sensitive and also accepts numbers: "Warning" gives Warning,
            // "warning" or a missing attribute gives Verbose, and "4" gives Informational.
            if (!Enum.TryParse(element.Attribute("eventLevel")?.Value, out TraceEventLevel level))
                level = TraceEventLevel.Verbose;
            return level;
        }
    }

    /// <summary>
    /// Treats sources as equal by Name alone, with ordinal, case-sensitive comparison, so levels
    /// are ignored: ("A", Error) matches ("A", Verbose), but "A" does not match "a".
    /// </summary>
    internal class TracingEventSourceComparer : IEqualityComparer<TracingEventSource>
    {
        bool IEqualityComparer<TracingEventSource>.Equals(TracingEventSource x, TracingEventSource y)
        {
            if (x == y) return true;
            if (x is null || y is null) return false;
            return x.Name == y.Name;
        }

        int IEqualityComparer<TracingEventSource>.GetHashCode(TracingEventSource tracingEventSource)
        {
            // The hash follows Name only, to agree with Equals; a null source throws.
            if (tracingEventSource == null) throw new ArgumentNullException(nameof(tracingEventSource));
            return tracingEventSource.Name.GetHashCode();
        }
    }
}
