/*
 * Generates a set of XML configuration files for a chain of devices from templates embedded in the
 * assembly, with one call of CreateTicFiles per device. SetApplicationName must run first, because
 * it fixes the output directory that every save and the old-file cleanup use. The call with
 * consecutiveNumber 1 resets the shared static state, loads the overall configuration template and
 * finds its two variable areas. Each call then fills one module template, moves that module's
 * variables into those areas with shifted byte offsets, and saves the module file. The call whose
 * consecutiveNumber equals deviceCount writes the variable counts, saves the configuration under a
 * new GUID name and writes a file linking all the saved files.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;

namespace Lorralor.Assemble.Model.PHOENIX
{
    public static class XmlModule
    {
        public static long DiagnoseStatus = 0;
        public static string DiagnoseMessage = string.Empty;

        private static string arpBinaryDir;
        /// <summary>
        /// Path of the ARP binary directory.
        /// </summary>
        public static string ArpBinaryDir { get { return arpBinaryDir; } }
        private static void SetArpBinaryDir(string value) { arpBinaryDir = value; }
        private static string acfSettingsPath;
        /// <summary>
        /// Path of the directory that contection parametors are stored in.
        /// </summary>
        public static string AcfSettingsPath { get { return acfSettingsPath; } }
        private static void SetAcfSettingsPath(string value) { acfSettingsPath = value; }
        private static string arpIoAxlCPath;
        /// <summary>
        /// The path of the directory that TIC files are stored in.
        /// </summary>
        public static string ArpIoAxlCPath { get { return arpIoAxlCPath; } }
        private static void SetArpIoAxlCPath(string value) { arpIoAxlCPath = value; }
        private static string applicationName;
        /// <summary>
        /// Application name. The acf and the TIC files are organized with this names.
        /// </summary>
        public static string ApplicationName { get { return applicationName; } }
        private static void StoreApplicationName(string value) { applicationName = value; }
        /// <summary>
        /// Replaced by the loaded configuration template on the first call of each run; later calls
        /// add variables to it and the last call saves it.
        /// </summary>
        private static XDocument configDocument = new XDocument();
        /// <summary>
        /// These four point into configDocument and are set only when consecutiveNumber is 1; a run
        /// that starts with any other number leaves them null, so adding variables or writing the
        /// counts would throw.
        /// </summary>
        private static XElement firstCountElement;
        private static XElement firstVariables;
        private static XElement secondCountElement;
        private static XElement secondVariables;
        /// <summary>
        /// Running byte position of the next module's data inside the shared areas; AddVariables
        /// adds it to each variable's byte offset.
        /// </summary>
        private static int byteOffset = 0;
        /// <summary>
        /// Bits used by all modules so far, padding included, checked against the 8192-bit limit.
        /// </summary>
        private static int totalBits = 0;
        /// <summary>
        /// Numbers of variables moved into the first and second areas; written into the count
        /// elements on the last call.
        /// </summary>
        private static int firstVariableCount = 0;
        private static int secondVariableCount = 0;
        private static Assembly executingAssembly;


        /// <summary>
        /// The only baud rates SetSerialParameters accepts; any other parsed value makes it return
        /// false.
        /// </summary>
        private static int[] baudRates = { 1200, 2400, 4800, 9600, 15625, 19200, 38400, 57600, 115200, 230400 };

        static XmlModule()
        {
            // Cached once so every template lookup reads the manifest resources of this same
            // assembly.
            executingAssembly = Assembly.GetExecutingAssembly();
        }

        /// <summary>
        /// Set application name. The acf and the TIC files are organized with this names.
        /// </summary>
        /// <param name="applicationName">Application name</param>
        public static void SetApplicationName(string applicationName)
        {
            // All three paths are built from the name, and ArpIoAxlCPath is also created on disk,
            // with no error if it already exists; CreateTicFiles saves and cleans files there, so
            // this must run first.
            StoreApplicationName(applicationName);
            SetArpBinaryDir(ce.zs(1204936720) + applicationName);
            SetAcfSettingsPath(ce.zs(1204936720) + applicationName + ce.zs(1204936755));
            SetArpIoAxlCPath(ArpBinaryDir + ce.zs(1204936743));
            Directory.CreateDirectory(ArpIoAxlCPath);
        }

        /// <summary>
        /// Returns the named manifest resource parsed as XML, or null when the assembly has no
        /// resource of that name. Callers treat null as an error for required templates and as
        /// nothing to add for the variable templates. The stream is disposed once parsing ends.
        /// </summary>
        private static XDocument LoadResourceDocument(string resourceName)
        {
            XDocument document = null;
            using (Stream stream = executingAssembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    document = XDocument.Load(stream);
                }
            }
            return document;
        }
        

        /// <summary>
        /// Create axl-c format TIC files of the device.<br />
        /// TCS applications read these files in compile or loop logic execution.<br />
        /// </summary>
        /// <param name="nodeId">CELC-M262 doesn't use this value.</param>
        /// <param name="consecutiveNumber">int で示される順番. 1 から始まります.<br />
        /// The order shown as int. It starts from 1.</param>
        /// <param name="moduleId">Type ID of the module. IO Module 1088128, CLC 2688077, <br />
        /// LCPAA 2688556, PC Station with ARP32 usb 2702072</param>
        /// <param name="deviceCount">Number of used devices.</param>
        /// <param name="parameter">Coded as comma separated values<br />
        /// CELC-M262: baud rate of serial COM port (int),<br />
        /// data bits of serial COM port (int), parity of serial COM port (char), stop bit of serial COM port (int)<br />
        /// CLC-103: IP address of the physical device </param>
        /// <param name="errorMessage">Error message</param>
        /// <returns>Returns true if successfully finished. Returns false if error occurs.</returns>
        public static bool CreateTicFiles(int nodeId, int consecutiveNumber, int moduleId, int deviceCount, string parameter, out string errorMessage)
        {
            Assembly.GetExecutingAssembly();
            XDocument moduleDocument;

            // Only the first device of a run resets the running totals and area references, so
            // calls must come in order from 1 to deviceCount within one run; a new run starting at
            // 1 discards whatever the previous run built.
            if (consecutiveNumber == 1)
            {
                byteOffset = 0;
                totalBits = 0;
                firstVariableCount = 0;
                secondVariableCount = 0;
                firstVariables = null;
                secondVariables = null;
                firstCountElement = null;
                secondCountElement = null;
                configDocument = LoadResourceDocument(ce.zs(1204937160));
                if (configDocument == null)
                {
                    errorMessage = ce.zs(1204937109);
                    return false;
                }

                // The template's device count property is found by its Name attribute and set to
                // deviceCount; if it is missing, the run stops before any file is deleted or
                // saved.
                XElement deviceCountCollection = configDocument.Root.Element(ce.zs(1204901327)).Element(ce.zs(1204937025)).Elements(ce.zs(1204937080)).Where(b => b.Attribute("Name").Value == Strings.dmk).FirstOrDefault();
                if (deviceCountCollection == null)
                {
                    errorMessage = ce.zs(1204937072);
                    return false;
                }
                deviceCountCollection.Element(ce.zs(1204936961)).SetValue(deviceCount.ToString());

                XElement skeleton = configDocument.Root.Element(ce.zs(1204901327)).Element(ce.zs(1204937017)).Elements(ce.zs(1204901327)).Where(b => b.Element("Name").Value == Strings.dmg).FirstOrDefault();
                if (skeleton == null)
                {
                    errorMessage = ce.zs(1204937008);
                    return false;
                }

                // Each matching component is told apart by its direction property: one direction
                // value fills the first area and count element, the other fills the second. If
                // several components share a direction, the last one wins, and a component without
                // the direction property makes this loop throw.
                var components = skeleton.Element(ce.zs(1204937017)).Elements(ce.zs(1204901327)).Where(b => b.Element("CodeIdentifier").Value == Strings.dmb);
                foreach (var component in components)
                {
                    var direction = component.Element(ce.zs(1204937025)).Elements(ce.zs(1204937080)).Where(b => b.Element("Name").Value==Strings.dmd).FirstOrDefault();
                    if (direction.Element(ce.zs(1204936961)).Value == ce.zs(1204940501))
                    {
                        var firstArea = component.Element(ce.zs(1204937017)).Elements(ce.zs(1204901327)).Where(b => b.Element(Strings.dml).Value==Strings.dmo).FirstOrDefault();
                        firstCountElement = firstArea.Element(ce.zs(1204937025)).Elements(ce.zs(1204937080)).Where(b => b.Element("Name").Value == Strings.dms).FirstOrDefault();
                        firstVariables = firstArea.Element(ce.zs(1204937017));
                    }

                    if (direction.Element(ce.zs(1204936961)).Value == ce.zs(1204940482))
                    {
                        var secondArea = component.Element(ce.zs(1204937017)).Elements(ce.zs(1204901327)).Where(b => b.Element(Strings.dml).Value==Strings.dmo).FirstOrDefault();
                        secondCountElement = secondArea.Element(ce.zs(1204937025)).Elements(ce.zs(1204937080)).Where(b => b.Element("Name").Value == Strings.dms).FirstOrDefault();
                        secondVariables = secondArea.Element(ce.zs(1204937017));
                    }
                }

                // Both areas and both count elements are needed, because every later call appends
                // to the areas and the last call writes the counts.
                if (firstVariables == null || secondVariables == null || firstCountElement == null || secondCountElement == null)
                {
                    errorMessage = ce.zs(1204940542);
                    return false;
                }

                // Files from a previous run that match the search pattern are removed from the
                // output directory; a file that cannot be deleted is skipped, so cleanup never
                // stops the run.
                string[] oldFiles = Directory.GetFiles(ArpIoAxlCPath, ce.zs(1204940430), SearchOption.TopDirectoryOnly);
                foreach (string oldFile in oldFiles)
                {
                    try
                    {
                        File.Delete(oldFile);
                    }
                    catch
                    {
                    }
                }
            }

            // The same prefix built from moduleId names this module's main template and its two
            // optional variable templates, so an unknown moduleId fails here with the resource
            // name in the message.
            string resourcePrefix = ce.zs(1204940474) + moduleId.ToString();
            moduleDocument = LoadResourceDocument(resourcePrefix + ce.zs(1204940373));
            if (moduleDocument == null)
            {
                errorMessage = ce.zs(1204940354) + resourcePrefix + ce.zs(1204940373);
                return false;
            }
            XElement dataArea = moduleDocument.Root.Element(ce.zs(1204901327)).Element(ce.zs(1204937025));
            XElement nodeIdCollection = dataArea.Elements(ce.zs(1204937080)).Where(b => b.Attribute("Name").Value == Strings.dmk).FirstOrDefault();
            if (nodeIdCollection == null)
            {
                errorMessage = ce.zs(1204940394) + moduleId.ToString() + ce.zs(1204940317);
                return false;
            }
            // The node id and the position in the chain are written into this module's copy of the
            // template; the size property is only read further down.
            nodeIdCollection.Element(ce.zs(1204936961)).SetValue(nodeId.ToString());
            XElement numberCollection = dataArea.Elements(ce.zs(1204937080)).Where(b => b.Attribute("Name").Value == Strings.dma).FirstOrDefault();
            if (numberCollection == null)
            {
                errorMessage = ce.zs(1204940394) + moduleId.ToString() + ce.zs(1204940293);
                return false;
            }
            numberCollection.Element(ce.zs(1204936961)).SetValue(consecutiveNumber.ToString());
            XElement sizeCollection = dataArea.Elements(ce.zs(1204937080)).Where(b => b.Attribute("Name").Value == Strings.dml).FirstOrDefault();
            if (sizeCollection == null)
            {
                errorMessage = ce.zs(1204940394) + moduleId.ToString() + ce.zs(1204940762);
                return false;
            }

            // Module 1088128 takes four comma-separated serial settings and the four listed ids
            // take an address string; any other id keeps the template's values and ignores
            // parameter.
            switch (moduleId)
            {
                case 1088128:
                    if (!SetSerialParameters(parameter, moduleDocument))
                    {
                        errorMessage = ce.zs(1204940740) + moduleId.ToString();
                        return false;
                    }
                    break;
                case 2688077: //CLC
                case 2688556: //LCPAA
                case 2688666: //Phoenix Touch AXC F XT
                case 2702072:
                    if (!SetAddressParameter(parameter, moduleDocument))
                    {
                        errorMessage = ce.zs(1204940694) + moduleId.ToString();
                        return false;
                    }
                    break;
                default:
                    break;
            }

            // The size property holds the module's data length in bits; a non-numeric value makes
            // int.Parse throw instead of returning false.
            int bitLength = int.Parse(sizeCollection.Value);

            // Data is kept aligned to two-byte words. For 24 bits, byteLength is 3, which is odd,
            // so byteOffset gains 1 before the variables are placed and bitLength counts as 32
            // toward totalBits; byteOffset then gains 3 after them. For 16 bits, byteLength 2 is
            // even and nothing is padded.
            int byteLength = bitLength / 8;
            if (byteLength % 2 > 0)
            {
                byteOffset++;
                bitLength += 8;
            }

            // A module whose size is 0 adds no variables and leaves totalBits and byteOffset
            // unchanged; its file is still saved below.
            if (bitLength > 0)
            {
                // Either variable template may be missing, in which case that area gets nothing
                // from this module and its count stays the same.
                XDocument firstDocument = LoadResourceDocument(resourcePrefix + ce.zs(1204940706));
                if (firstDocument != null)
                {
                    firstVariableCount += AddVariables(nodeId, firstDocument, firstVariables);
                }

                XDocument secondDocument = LoadResourceDocument(resourcePrefix + ce.zs(1204940636));
                if (secondDocument != null)
                {
                    secondVariableCount += AddVariables(nodeId, secondDocument, secondVariables);
                }

                totalBits += bitLength;
                byteOffset += byteLength;

                // The limit is checked after this module's variables were added and the totals
                // advanced, so on failure the module file is not saved but the shared state still
                // includes the module.
                if (totalBits > 8192)
                {
                    errorMessage = ce.zs(1204940621) + 8192.ToString() + ce.zs(1204940642);
                    return false;
                }
            }
            // Each module file is named by its position in the chain, which is the name the
            // linking file built on the last call refers to.
            moduleDocument.Save(ArpIoAxlCPath + consecutiveNumber.ToString() + ce.zs(1204940373));

            // Only the call whose number equals deviceCount finishes the run; if fewer calls are
            // made, the configuration, counts and linking file are never written.
            if (consecutiveNumber == deviceCount)
            {
                firstCountElement.Element(ce.zs(1204936961)).SetValue(firstVariableCount.ToString());
                secondCountElement.Element(ce.zs(1204936961)).SetValue(secondVariableCount.ToString());
                // A new GUID gives the configuration file a distinct name on each run, and the
                // first linking entry points at that name.
                Guid fileId = Guid.NewGuid();
                configDocument.Save(ArpIoAxlCPath + fileId.ToString() + ce.zs(1204940373));

                // This template is assumed present; a null result makes the next line throw rather
                // than set errorMessage.
                moduleDocument = LoadResourceDocument(ce.zs(1204940561));
                moduleDocument.Root.AddFirst(new XElement(ce.zs(1204939995), new XAttribute(ce.zs(1204939985), ce.zs(1204939982)), new XAttribute(ce.zs(1204940025), fileId.ToString() + ce.zs(1204940373)), new XAttribute(ce.zs(1204940022), ce.zs(1204940013))));
                // One entry is added for each neighbouring pair of module files. For deviceCount 3
                // the loop adds entries naming files 1 and 2, then 2 and 3; for deviceCount 1 it
                // adds none.
                for (int i = 2; i <= deviceCount; i++)
                {
                    moduleDocument.Root.Add(new XElement(ce.zs(1204939995), new XAttribute(ce.zs(1204939985), ce.zs(1204939929)), new XAttribute(ce.zs(1204940025), (i - 1).ToString() + ce.zs(1204940373)), new XAttribute(ce.zs(1204940022), i.ToString() + ce.zs(1204940373))));
                }
                moduleDocument.Save(ArpIoAxlCPath + ce.zs(1204939915));
            }

            errorMessage = ce.zs(1204835037);
            return true;
        }

        /// <summary>
        /// Parses parameter as baud rate, data bits, parity letter and stop bits, validating all
        /// four before any write, then stores each into the value element of the matching named
        /// parameter. Returns false on a wrong field count, an unparsable or out-of-range field, or
        /// a missing parameter. Writes made before a later parameter turns out missing stay in the
        /// document, but CreateTicFiles then returns without saving it.
        /// </summary>
        private static bool SetSerialParameters(string parameter, XDocument document)
        {
            XElement element;
            string[] fields = parameter.Split(',');
            if (fields.Length != 4)
            {
                return false;
            }

            int dataBits = 8, stopBits;

            int baudRate = 9600;
            if (!int.TryParse(fields[0], out baudRate))
            {
                return false;
            }

            if (!baudRates.Contains(baudRate))
            {
                return false;
            }

            dataBits = 8;
            if (!int.TryParse(fields[1], out dataBits))
            {
                return false;
            }
            if (dataBits < 7 || dataBits > 8)
            {
                return false;
            }

            // Parity becomes the position of the upper-cased first letter of the third field
            // within a fixed lookup string, so it is stored as a number. A letter not in that
            // string gives -1 and false, while an empty third field throws instead.
            int parity = ce.zs(1204901054).IndexOf(fields[2].ToUpper()[0]);
            if (parity < 0)
            {
                return false;
            }

            stopBits = 1;
            if (!int.TryParse(fields[3], out stopBits))
            {
                return false;
            }
            if (stopBits < 1 || stopBits > 2)
            {
                return false;
            }

            element = FindParameterValue(document, ce.zs(1204939963));
            if (element == null)
            {
                return false;
            }
            // The value child of the element returned by FindParameterValue receives the text,
            // formatted with the given format string.
            element.Element(ce.zs(1204936961)).Value = baudRate.ToString(ce.zs(1204903744));

            element = FindParameterValue(document, ce.zs(1204939952));
            if (element == null)
            {
                return false;
            }
            element.Element(ce.zs(1204936961)).Value = dataBits.ToString(ce.zs(1204820404));

            element = FindParameterValue(document, ce.zs(1204939949));
            if (element == null)
            {
                return false;
            }
            element.Element(ce.zs(1204936961)).Value = parity.ToString(ce.zs(1204820404));

            element = FindParameterValue(document, ce.zs(1204939866));
            if (element == null)
            {
                return false;
            }
            element.Element(ce.zs(1204936961)).Value = stopBits.ToString(ce.zs(1204820404));

            return true;
        }

        /// <summary>
        /// Writes parameter into the address parameter while keeping the template value's length.
        /// Equal lengths replace the value, and a shorter parameter overwrites only the start: an
        /// 11-character parameter over a 15-character template value keeps the template's last 4
        /// characters. A longer parameter, or a missing parameter element, leaves the value
        /// unchanged and returns false.
        /// </summary>
        private static bool SetAddressParameter(string parameter, XDocument document)
        {
            bool result = false;
            XElement parameterElement = FindParameterValue(document, ce.zs(1204939863));
            if (parameterElement != null)
            {
                XElement valueElement = parameterElement.Element(ce.zs(1204936961));
                if (valueElement.Value.Length == parameter.Length)
                {
                    result = true;
                    valueElement.Value = parameter;
                }
                else if (valueElement.Value.Length > parameter.Length)
                {
                    result = true;
                    valueElement.Value = parameter + valueElement.Value.Substring(parameter.Length);
                }
            }
            return result;
        }

        /// <summary>
        /// Searches the template's parameter area for a parameter whose name property equals
        /// parameterName and returns that parameter's value property element, whose child the
        /// callers overwrite. Returns null if the area or the name is not found. Every element
        /// tested must carry the attribute used in the filters, or the lookup throws.
        /// </summary>
        private static XElement FindParameterValue(XDocument document, string parameterName)
        {
            XElement parameterArea = document.Root.Element(ce.zs(1204901327)).Element(ce.zs(1204937017)).Elements(ce.zs(1204901327)).Where(b => b.Attribute(Strings.dmh).Value == Strings.dml).FirstOrDefault();
            if (parameterArea != null)
            {
                foreach (XElement parameterElement in parameterArea.Element(ce.zs(1204937017)).Elements(ce.zs(1204901327)).Where(b => b.Attribute(Strings.dmh).Value == Strings.dms))
                {
                    XElement nameElement = parameterElement.Element(ce.zs(1204937025)).Elements(ce.zs(1204937080)).Where(b => b.Attribute(Strings.dmh).Value == Strings.dmc).FirstOrDefault();
                    if (nameElement != null && nameElement.Element(ce.zs(1204936961)).Value == parameterName)
                    {
                        return parameterElement.Element(ce.zs(1204937025)).Elements(ce.zs(1204937080)).Where(b => b.Attribute(Strings.dmh).Value == Strings.dmo).FirstOrDefault();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Moves every top-level element of the variable template into target and returns how many
        /// were moved; the caller adds that number to the area's count.
        /// </summary>
        private static int AddVariables(int nodeId, XDocument document, XElement target)
        {
            // The elements are copied into an array first because each one is removed from its
            // document inside the loop, which would disturb a live enumeration.
            XElement[] variables = document.Root.Elements(ce.zs(1204901327)).ToArray();
            for (int i = 0; i < variables.Length; i++)
            {
                var variable = variables[i];
                // Detaching means target.Add receives a parentless element and takes it in
                // directly rather than copying it.
                variable.Remove();
                XElement variableData = variable.Element(ce.zs(1204937025));
                XElement nodeIdElement = variableData.Elements(ce.zs(1204937080)).Where(b => b.Attribute(Strings.dmh).Value == Strings.dmb).FirstOrDefault();
                if (nodeIdElement != null)
                {
                    nodeIdElement.Element(ce.zs(1204936961)).SetValue(nodeId.ToString());
                }
                // Offsets are stored as a byte part and a bit part split at a dot, and only the
                // byte part is shifted. With byteOffset 4, an offset of 2.5 becomes byte 6 joined
                // to bit 5 by the separator string. A value without exactly one dot is left as it
                // is, and with byteOffset 0 nothing changes.
                if (byteOffset > 0)
                {
                    XElement offsetElement = variableData.Elements(ce.zs(1204937080)).Where(b => b.Attribute(Strings.dmh).Value == Strings.dmf).FirstOrDefault();
                    if (offsetElement != null)
                    {
                        string[] parts = offsetElement.Element(ce.zs(1204936961)).Value.Split('.');
                        if (parts.Length == 2)
                        {
                            int offset = byteOffset + int.Parse(parts[0]);
                            offsetElement.Element(ce.zs(1204936961)).SetValue(offset.ToString() + ce.zs(1204837436) + parts[1]);
                        }
                    }
                }
                target.Add(variable);
            }
            return variables.Length;
        }
    }
}
