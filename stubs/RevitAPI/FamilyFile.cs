// Stand-in for the host program's API: reads the plain text family files that stand in for the
// host's binary family files (Document.LoadFamily). The family's name is the file name without
// its extension. Lengths are in feet, angles in radians.
//
// One statement a line; '#' starts a comment; a value with spaces is written in double quotes.
//   category "Duct Fittings"        the family category (e.g. "Pipe Fittings", "Air Terminals",
//                                   "Mechanical Equipment")
//   parttype Elbow                  fittings only: a PartType member name or its number; gives the
//                                   family the FAMILY_CONTENT_PART_TYPE parameter and its instances a
//                                   MechanicalFitting (not for cable tray connectors)
//   placement OneLevelBased         a FamilyPlacementType member name (HOST_PLACEMENT_TYPE);
//                                   OneLevelBased if absent
//   type "Standard"                 a family type (FamilySymbol); one line each, at least one
//   param "Width" 1 length          an instance parameter with its value; kinds: length, area,
//                                   volume, angle, number (doubles), integer, yesno (integers), text
//   box -0.5 -0.5 -0.5 0.5 0.5 0.5  the geometry: min x y z, then max x y z
//   connector origin X Y Z dir X Y Z width X Y Z shape Rectangular size W H [domain Hvac]
//             [flow Bidirectional] [system SupplyAir]
//                                   one connector, in the family's own coordinates: dir is the
//                                   direction out of the part (BasisZ), width the width axis
//                                   (BasisX); shape Rectangular/Oval take "size W H", Round takes
//                                   "size D" (the diameter); each size is a number or the name of a
//                                   param, so that the connector follows that parameter; domain is
//                                   Hvac, Piping, Electrical or CableTrayConduit (Hvac if absent);
//                                   flow is In, Out or Bidirectional; system is a DuctSystemType
//                                   (Hvac) or PipeSystemType (Piping) member name
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    internal class FamilyDef
    {
        internal class ParameterDef
        {
            public string Name;
            public StorageType Storage;
            public ParameterType Type;
            public object Value;
        }

        public string Name;
        public string Category = "Generic Models";
        public PartType? PartType;
        public FamilyPlacementType Placement = FamilyPlacementType.OneLevelBased;
        public readonly List<string> Types = new List<string>();
        public readonly List<ParameterDef> Parameters = new List<ParameterDef>();
        public XYZ BoxMin = new XYZ(-0.5, -0.5, -0.5);
        public XYZ BoxMax = new XYZ(0.5, 0.5, 0.5);
        public readonly List<ConnectorDef> Connectors = new List<ConnectorDef>();

        public static FamilyDef Read(string path)
        {
            FamilyDef def = new FamilyDef();
            def.Name = Path.GetFileNameWithoutExtension(path);
            int lineNumber = 0;
            foreach (string line in File.ReadAllLines(path))
            {
                lineNumber++;
                List<string> tokens = Split(line);
                if (tokens.Count == 0)
                {
                    continue;
                }
                try
                {
                    def.ReadStatement(tokens);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException(string.Format("{0}({1}): {2}", path, lineNumber, ex.Message), ex);
                }
            }
            if (def.Types.Count == 0)
            {
                throw new InvalidDataException(path + ": the family has no type.");
            }
            return def;
        }

        private void ReadStatement(List<string> t)
        {
            switch (t[0])
            {
                case "category":
                    Category = t[1];
                    break;
                case "parttype":
                    int number;
                    PartType = int.TryParse(t[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                        ? (PartType)number
                        : (PartType)Enum.Parse(typeof(PartType), t[1], true);
                    break;
                case "placement":
                    Placement = (FamilyPlacementType)Enum.Parse(typeof(FamilyPlacementType), t[1], true);
                    break;
                case "type":
                    Types.Add(t[1]);
                    break;
                case "param":
                    Parameters.Add(ReadParameter(t));
                    break;
                case "box":
                    BoxMin = new XYZ(Number(t[1]), Number(t[2]), Number(t[3]));
                    BoxMax = new XYZ(Number(t[4]), Number(t[5]), Number(t[6]));
                    break;
                case "connector":
                    Connectors.Add(ReadConnector(t));
                    break;
                default:
                    throw new InvalidDataException("unknown statement '" + t[0] + "'");
            }
        }

        private static ParameterDef ReadParameter(List<string> t)
        {
            ParameterDef p = new ParameterDef();
            p.Name = t[1];
            string kind = t.Count > 3 ? t[3] : "length";
            switch (kind)
            {
                case "length": p.Type = ParameterType.Length; break;
                case "area": p.Type = ParameterType.Area; break;
                case "volume": p.Type = ParameterType.Volume; break;
                case "angle": p.Type = ParameterType.Angle; break;
                case "number": p.Type = ParameterType.Number; break;
                case "integer": p.Type = ParameterType.Integer; break;
                case "yesno": p.Type = ParameterType.YesNo; break;
                case "text": p.Type = ParameterType.Text; break;
                default: throw new InvalidDataException("unknown parameter kind '" + kind + "'");
            }
            if (p.Type == ParameterType.Text)
            {
                p.Storage = StorageType.String;
                p.Value = t[2];
            }
            else if (p.Type == ParameterType.Integer || p.Type == ParameterType.YesNo)
            {
                p.Storage = StorageType.Integer;
                p.Value = int.Parse(t[2], CultureInfo.InvariantCulture);
            }
            else
            {
                p.Storage = StorageType.Double;
                p.Value = Number(t[2]);
            }
            return p;
        }

        private ConnectorDef ReadConnector(List<string> t)
        {
            ConnectorDef c = new ConnectorDef();
            int i = 1;
            while (i < t.Count)
            {
                string key = t[i++];
                switch (key)
                {
                    case "origin":
                        c.Origin = Vector(t, ref i);
                        break;
                    case "dir":
                        c.Direction = Vector(t, ref i).Normalize();
                        break;
                    case "width":
                        c.WidthAxis = Vector(t, ref i).Normalize();
                        break;
                    case "shape":
                        c.Shape = (ConnectorProfileType)Enum.Parse(typeof(ConnectorProfileType), t[i++], true);
                        break;
                    case "size":
                        if (c.Shape == ConnectorProfileType.Round)
                        {
                            Size(t[i++], out c.DiameterParam, out c.Diameter);
                        }
                        else
                        {
                            Size(t[i++], out c.WidthParam, out c.Width);
                            Size(t[i++], out c.HeightParam, out c.Height);
                        }
                        break;
                    case "domain":
                        c.Domain = (Domain)Enum.Parse(typeof(Domain), "Domain" + t[i++], true);
                        break;
                    case "flow":
                        c.Flow = (FlowDirectionType)Enum.Parse(typeof(FlowDirectionType), t[i++], true);
                        break;
                    case "system":
                        string system = t[i++];
                        if (c.Domain == Domain.DomainPiping)
                        {
                            c.PipeSystem = (PipeSystemType)Enum.Parse(typeof(PipeSystemType), system, true);
                        }
                        else
                        {
                            c.DuctSystem = (DuctSystemType)Enum.Parse(typeof(DuctSystemType), system, true);
                        }
                        break;
                    default:
                        throw new InvalidDataException("unknown connector key '" + key + "'");
                }
            }
            return c;
        }

        // A size is a number, or the name of a parameter whose value it follows.
        private void Size(string token, out string parameterName, out double value)
        {
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                parameterName = null;
                return;
            }
            ParameterDef parameter = Parameters.Find(p => p.Name == token);
            if (parameter == null || parameter.Storage != StorageType.Double)
            {
                throw new InvalidDataException("the size '" + token + "' names no length parameter declared before");
            }
            parameterName = token;
            value = (double)parameter.Value;
        }

        private static XYZ Vector(List<string> t, ref int i)
        {
            XYZ v = new XYZ(Number(t[i]), Number(t[i + 1]), Number(t[i + 2]));
            i += 3;
            return v;
        }

        private static double Number(string token)
        {
            return double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static List<string> Split(string line)
        {
            List<string> tokens = new List<string>();
            StringBuilder current = null;
            bool quoted = false;
            foreach (char ch in line)
            {
                if (quoted)
                {
                    if (ch == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        current.Append(ch);
                    }
                }
                else if (ch == '#')
                {
                    break;
                }
                else if (ch == '"')
                {
                    quoted = true;
                    current = current ?? new StringBuilder();
                }
                else if (char.IsWhiteSpace(ch))
                {
                    if (current != null)
                    {
                        tokens.Add(current.ToString());
                        current = null;
                    }
                }
                else
                {
                    current = current ?? new StringBuilder();
                    current.Append(ch);
                }
            }
            if (current != null)
            {
                tokens.Add(current.ToString());
            }
            return tokens;
        }
    }
}
