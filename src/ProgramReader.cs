/*
 * Loads a test program from an XML file, checks it against a schema for one target namespace, then
 * walks the root by local element names to build a NeoIntactTestProgram from header, tire
 * validation, process parameters and job cycles. The lookup helpers match names while ignoring
 * namespaces and return only direct children. A recursive printer dumps an element tree to the
 * console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using System.Xml.Schema;
using NeoIntactTwinCatMini;

namespace NeoIntactMachineTest {
    class ProgramReader {
        public static NeoIntactTestProgram ReadProgram(string filepath) {
            var schema = new XmlSchemaSet();
            // The schema is named by a relative file name, so it has to be found relative to where
            // the process resolves relative paths.
            schema.Add("http://vendor.example/neointacttest", "NITPROGRAM.xsd");
            var xml = XDocument.Load(filepath);
            var hasError = false;
            var message = string.Empty;
            // The handler does not check severity, so warnings set hasError too, and each event
            // overwrites message, so only the last event's text is reported.
            xml.Validate(schema, (o, e) =>
                         {
                message = e.Message;
                hasError = true;
            });
            if (hasError) 
                throw new FileFormatException(message);
            return ProgramFromXML(xml.Root);
        }

        /// <summary>
        /// Returns the first direct child with a matching local name, or null. Callers chain .Value
        /// onto the result, so a missing element ends in a NullReferenceException.
        /// </summary>
        public static XElement LocalElement(XElement element, string localName) {
            foreach (var subelement in element.Elements()) {
                if (subelement.Name.LocalName == localName) {
                    return subelement;
                }
            }
            return null;
        }

        public static IEnumerable<XElement> LocalElements(XElement element, string localName) {
            // XElement keeps reference equality, so no element is dropped as a duplicate. The set
            // is not guaranteed to keep document order, and it is empty, not null, when nothing
            // matches.
            var result = new HashSet<XElement>();
            foreach (var subelement in element.Elements()) {
                if (subelement.Name.LocalName == localName) {
                    result.Add(subelement);
                }
            }
            return result;
        }

        private static DateTime ParseXMLDateTime(string value) {
            // Only this exact pattern parses; fractional seconds or a time zone suffix make
            // ParseExact throw a FormatException. The null provider means the current culture.
            return DateTime.ParseExact(value, "yyyy-MM-ddTHH:mm:ss", null);
        }

        public static NeoIntactTestProgram ProgramFromXML(XElement root) {
            var header = LocalElement(root, "header");
            var jobName = LocalElement(header, "name").Value;
            var jobCreatedAt = ParseXMLDateTime(LocalElement(header, "created_at").Value);
            var jobChangedAt = ParseXMLDateTime(LocalElement(header, "changed_at").Value);

            var parameters = LocalElement(root, "parameters");
            var validation = LocalElement(parameters, "validation");
            var tire = LocalElement(validation, "tire");
            var innerDiameterEle = LocalElement(tire, "innerdiameter");
            // The invariant culture makes "12.5" read as 12.5 whatever the machine's locale uses
            // as a decimal separator.
            var innerDiameter = float.Parse(innerDiameterEle.Value, CultureInfo.InvariantCulture);
            // bool.Parse accepts "true" or "false" in any letter case, but the digit forms "1" and
            // "0" throw a FormatException.
            var checkInnerDiameter = bool.Parse(innerDiameterEle.Attribute("check").Value);
            var outerDiameterEle = LocalElement(tire, "outerdiameter");
            var outerDiameter = float.Parse(outerDiameterEle.Value, CultureInfo.InvariantCulture);
            var checkOuterDiameter = bool.Parse(outerDiameterEle.Attribute("check").Value);
            var widthEle = LocalElement(tire, "width");
            var width = float.Parse(widthEle.Value, CultureInfo.InvariantCulture);
            var checkWidth = bool.Parse(widthEle.Attribute("check").Value);
            var tolerance = float.Parse(LocalElement(tire, "tolerance").Value, CultureInfo.InvariantCulture);
            var evacMode = LocalElement(parameters, "evacmode").Value;
            var simulatePressure = bool.Parse(LocalElement(parameters, "simulate_pressure").Value);
            var simulatedPressure = float.Parse(LocalElement(parameters, "pressure").Value, CultureInfo.InvariantCulture);
            // TimeSpan.Parse takes the current culture; "00:00:05" gives five seconds.
            var pressSimDuration = TimeSpan.Parse(LocalElement(parameters, "press_sim_duration").Value);
            var flip = bool.Parse(LocalElement(parameters, "flip").Value);
            var delayAfterFlip = TimeSpan.Parse(LocalElement(parameters, "delay_after_flip").Value);
            var transportBack = bool.Parse(LocalElement(parameters, "transport_back").Value);
            var delayAfterTransportBack = TimeSpan.Parse(LocalElement(parameters, "delay_after_transport_back").Value);
            var delayBeforeAcquisition = TimeSpan.Parse(LocalElement(parameters, "delay_before_acquisition").Value);
            var job = LocalElement(root, "job");
            // Cycle order is not taken from the document, because LocalElements returns a set. The
            // index attribute carries each cycle's position.
            var cycles = LocalElements(LocalElement(job, "cycles"), "cycle");
            var jobCycles = new HashSet<JobCycle>();
            foreach (var cycle in cycles) {
                var cycleIdx = int.Parse(cycle.Attribute("index").Value);
                // Enum.Parse needs the exact CycleType member name, in matching case; an unknown
                // name throws an ArgumentException.
                var cycleType = (CycleType)Enum.Parse(typeof(CycleType), LocalElement(cycle, "type").Value);
                var jobCycle = new JobCycle(cycleIdx, cycleType);
                var axesGroups = LocalElements(LocalElement(cycle, "axes_groups"), "axes_group");
                foreach (var axesGroup in axesGroups) {
                    // Each axes group keeps its own index and destination, so its position also
                    // comes from the attribute and not from enumeration order.
                    var groupIdx = int.Parse(axesGroup.Attribute("index").Value);
                    var destination =
                        float.Parse(LocalElement(axesGroup, "destination").Value, CultureInfo.InvariantCulture);
                    var jobCycleAxesGroup = new JobCycleAxesGroup(groupIdx, destination);
                    jobCycle.AxesGroups.Add(jobCycleAxesGroup);
                }
                jobCycles.Add(jobCycle);
            }
            return new NeoIntactTestProgram(jobName, jobCreatedAt, jobChangedAt, innerDiameter, checkInnerDiameter,
                outerDiameter, checkOuterDiameter, width, checkWidth, tolerance, evacMode, simulatePressure,
                simulatedPressure, pressSimDuration, flip, delayAfterFlip, transportBack, delayAfterTransportBack,
                delayBeforeAcquisition, jobCycles);
        }

        /// <summary>
        /// Prints name, text value, node type, then each attribute's name and value, one per line,
        /// indented by depth spaces. Element.Value joins all descendant text, so parents repeat
        /// their children's text.
        /// </summary>
        private static void PrintRecursive(XElement element, int depth) {
            var prefix = new string(' ', depth);
            Console.Write(prefix);
            Console.WriteLine(element.Name);
            Console.Write(prefix);
            Console.WriteLine(element.Value);
            Console.Write(prefix);
            Console.WriteLine(element.NodeType.ToString());
            foreach (var attribute in element.Attributes()) {
                Console.Write(prefix);
                Console.WriteLine(attribute.Name);
                Console.Write(prefix);
                Console.WriteLine(attribute.Value);
            }
            // Children are indented one space more than their parent.
            depth++;
            foreach (var childElement in element.Elements()) {
                PrintRecursive(childElement, depth);
            }
        }
    }
}
