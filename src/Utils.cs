/*
 * Collects AutoCAD search paths, flattens project item trees and builds dimension strings for
 * Plant 3D parts. A part's dimensions come from one of two sources. Pipes are looked up as a row
 * in the EngineeringItems table of their spec's parts repository. Supports, inline assets and
 * connector block subparts read name and value pairs from the XData of their symbol block, falling
 * back to the dynamic block records of nested references. ReadXData decodes that XData into a
 * dictionary of names and scaled values, which GetDimensionsString joins as comma-separated
 * key=value text.
 */
using System.Text;

namespace FenroNor.AcPlant
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Interop;
    using Autodesk.ProcessPower.PnP3dObjects;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using FenroNor.AcPlant.Extensions;
    using FenroNor.PlantToolsCommon;
    using FenroNor.PlantToolLogger;
    using Autodesk.ProcessPower.DataLinks;
    using Autodesk.ProcessPower.DataObjects;
    using Autodesk.ProcessPower.PartsRepository;
    using Autodesk.ProcessPower.PartsRepository.Specification;
    using Autodesk.ProcessPower.PlantInstance;
    using Autodesk.ProcessPower.PnPInternalUtils;
    using Autodesk.ProcessPower.ProjectManager;
    using Exception = System.Exception;

    public partial class Utils
    {

        private static log4net.ILog Log
        {
            get
            {
                return LogHelper.Log();
            }
        }

        /// <summary>
        /// Builds a list of existing directories in this order: TRUSTEDPATHS, then the Plant
        /// AutoCAD path and support path from the registry, then the installation folder.
        /// Duplicates are dropped case-insensitively, keeping the first occurrence, and paths that
        /// do not exist are logged as warnings and left out.
        /// </summary>
        public static List<string> GetAutocadSuportPathCollection(AutoCADVersion version, PlantType type)
        {
            var sPaths =
                (Application.GetSystemVariable("TRUSTEDPATHS") as string)?.Split(Path.PathSeparator).ToList();
            // A missing or empty TRUSTEDPATHS value splits into one empty entry, which is replaced
            // here by an empty list.
            if (sPaths == null || sPaths.Count == 0 ||
                (sPaths.Count == 1 && String.IsNullOrEmpty(sPaths[0])))
            {
                sPaths = new List<string>();
            }
            var separator = new[] { Path.PathSeparator.ToString() };
            var fromRegistryAcadPath = AutoCADRegistryUtil
                .GetPlantAcadPath(version, type).Split(separator, StringSplitOptions.RemoveEmptyEntries).ToList();
            sPaths.AddRange(fromRegistryAcadPath);

            var fromRegistrySupportPath = AutoCADRegistryUtil
                .GetPlantSupportPath(version, type).Split(separator, StringSplitOptions.RemoveEmptyEntries).ToList();
            sPaths.AddRange(fromRegistrySupportPath);

            //add instllation path too
            var acadInstallationPath = AutoCADRegistryUtil
                .GetAcadLocation(version, type);
            sPaths.Add(acadInstallationPath);


            var possibleDefinitions = new List<string>();

            foreach (var path in sPaths)
            {
                var newPath = path;

                // A trailing separator followed by "..." is stripped before the directory check,
                // so "C:\Symbols\..." becomes "C:\Symbols\". Replace removes every "..." in the
                // string, not only the trailing one.
                var remove = "...";
                if (newPath.EndsWith($"{Path.DirectorySeparatorChar}{remove}"))
                {
                    newPath = path.Replace(remove, String.Empty);
                }

                if (Directory.Exists(newPath))
                {
                    if (!possibleDefinitions.Contains(newPath, StringComparer.CurrentCultureIgnoreCase))
                    {
                        possibleDefinitions.Add(newPath);
                    }
                }
                else
                {
                    Log.Warn($"Bad path defined inside TRUSTEDPATH: <{path}>");
                }
            }
            return possibleDefinitions;
        }

        /// <summary>
        /// Flattens a project item tree depth first, adding a folder's descendants before the
        /// folder itself; a folder F holding a and b yields a, b, F.
        /// </summary>
        public static IEnumerable<PnPProjectItem> CollectAllItems(List<PnPProjectItem> items)
        {
            var result = new List<PnPProjectItem>();
            foreach (var item in items)
            {
                if (item is PnPProjectFolder folder)
                {
                    result.AddRange(CollectAllItems(folder.Children));
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Returns the ContentGeometryParamDefinition column of the matching spec row, or null when
        /// no spec or no row is found.
        /// </summary>
        public static string GetPipeDimensionsString(Pipe pipe)
        {
            return GetPartSpecRow(GetPipePartSpec(pipe), pipe)?["ContentGeometryParamDefinition"].ToString();
        }
        /// <summary>
        /// Resolves a Piping data-links row id to an object in the active document and builds its
        /// dimensions. The same row id is passed on so that connector subparts can be matched by
        /// PartId. Returns null when the object is not a Part.
        /// </summary>
        public static string GetDimensionsString(int rowId)
        {
            var db = PlantApplication.CurrentProject.ProjectParts["Piping"].DataLinksManager;
            var doc = Application.DocumentManager.MdiActiveDocument;

            var id = db.RowIdToPpObjectId(rowId);
            var objectId = db.MakeAcDbObjectId(id, doc.Database);
            string dimensionsString = null;
            using (var t = doc.Database.TransactionManager.StartTransaction())
            {
                var part = t.GetObject(objectId, OpenMode.ForRead) as Part;

                if (part != null)
                {
                    dimensionsString = GetDimensionsString(part, rowId);
                }
                t.Commit();
            }
            return dimensionsString;
        }

        public static string GetDimensionsString(Part part, int partRowId = -1)
        {
            if (part == null)
            {
                return null;
            }
            ObjectId id = ObjectId.Null;
            // Picks the symbol block whose XData carries the dimensions. Pipes take the spec-table
            // route instead, and any other part type leaves id null, so the method returns null.
            switch (part)
            {
                case Support support:
                    id = support.SymbolId;
                    break;
                case InlineAsset inlineAsset:
                    id = inlineAsset.SymbolId; //block
                    break;
                case Connector cp:
                    {
                        // Every subpart is checked without stopping, so if several BlockSubParts
                        // match, the last one wins. With partRowId left at -1, only a subpart
                        // whose PartId is -1 can match.
                        foreach (var subpart in cp.AllSubParts)
                        {
                            if (subpart.PartSizeProperties.PartId == partRowId)
                            {
                                if (subpart is BlockSubPart bsubpart)
                                {
                                    id = bsubpart.SymbolId;
                                }
                            }
                        }
                    }
                    break;
                case Pipe pipe:
                    return GetPipeDimensionsString(pipe);
            }
            if (id == ObjectId.Null)
            {
                return null;
            }
            Dictionary<string, double> pipingData;
            using (Transaction t = part.Database.TransactionManager.StartTransaction())
            {
                var obj = t.GetObject(id, OpenMode.ForRead);
                pipingData = ReadXData(obj.XData);
                // An empty result means the symbol block has no parameter XData of its own. The
                // references inside the block are then tried in turn, reading the XData of each
                // one's dynamic block definition until one yields values.
                if (pipingData.Count == 0) //dynamic block
                {
                    var btr = obj as BlockTableRecord;
                    if (btr != null)
                    {
                        foreach (ObjectId idBtrChild in btr)
                        {
                            var br = t.GetObject(idBtrChild, OpenMode.ForRead) as BlockReference;
                            if (br != null)
                            {
                                obj = t.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead);
                                pipingData = ReadXData(obj.XData);
                                if (pipingData.Count > 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                t.Commit();
            }
            // Joins entries in dictionary order as key=value with commas, using invariant
            // formatting, so OD 60.3 and L 100 give "OD=60.3,L=100" in any culture. An empty
            // dictionary gives an empty string.
            StringBuilder sb = new StringBuilder();
            if (pipingData == null)
            {
                return sb.ToString();
            }
            foreach (var d in pipingData)
            {
                if (sb.Length != 0)
                {
                    sb.Append(",");
                }
                sb.Append(FormattableString.Invariant($"{d.Key}={d.Value}"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Finds the first EngineeringItems row whose nominal diameter, nominal unit, part category
        /// and short description equal the part's. A null repository, a missing table or a failed
        /// Select gives null.
        /// </summary>
        private static PnPRow GetPartSpecRow(PartsRepository pps, Part part)
        {

            if (pps == null)
            {
                return null;
            }
            var table = pps.Database.Tables["EngineeringItems"];
            if (table == null)
            {
                return null;
            }
            //NominalUnit,NominalDiameter,PartCategory

            var filter = "\"NominalDiameter\"=" + part.PartSizeProperties.NominalDiameter.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The diameter was formatted with the invariant culture, so a value such as 2.5
            // appears with a dot in the filter expression whatever the user's locale.
            filter += " and \"NominalUnit\"='" + part.PartSizeProperties.NominalDiameter.Units + "'";
            // Single quotes in the category and description are doubled so they stay inside the
            // quoted literal; for example, O'Ring becomes 'O''Ring'.
            filter += " and \"PartCategory\"='" + part.PartSizeProperties.PropValue("PartCategory")?.ToString()?.Replace("'", "''") + "'";
            filter += " and \"ShortDescription\"='" + part.PartSizeProperties.PropValue("ShortDescription")?.ToString()?.Replace("'", "''") + "'";

            try
            {
                var rows = table.Select(filter);
                if (rows.Length > 0)
                {
                    return rows[0];
                }
            }
            catch (Exception ex)
            {
                return null;
            }
            return null;
        }
        /// <summary>
        /// A blank spec name gives null; otherwise SpecManager returns the repository for that spec
        /// name.
        /// </summary>
        private static PipePartSpecification GetPipePartSpec(Part part)
        {
            var name = part.PartSizeProperties.Spec;
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            return SpecManager.GetSpecManager().GetRepository(name);
        }
        /// <summary>
        /// Walks the XData in order. A world-direction point sets the scale from its last positive
        /// component, so (2, 0, 3) gives 3. A specific 16-bit integer marker switches on parameter
        /// reading. After it, each ASCII string starts a new name set to -1, and each real sets the
        /// latest name to value times scale, until a "__selector__" value ends the scan. With scale
        /// 2, the name OD followed by 5.0 gives OD = 10, and a name with no real stays -1.
        /// </summary>
        private static Dictionary<string, double> ReadXData(ResultBuffer result)
        {
            var scale = 1.0;
            var strName = "";
            var pipingData = new Dictionary<string, double>();
            if (result == null)
            {
                return pipingData;
            }

            // Stays false until the marker is seen, so strings and reals that come before it are
            // ignored.
            bool readingParameters = false;
            foreach (var xDataValue in result)
            {
                if (xDataValue.TypeCode == (int)DxfCode.ExtendedDataWorldXDir)
                {
                    if (xDataValue.Value is Point3d)
                    {
                        var pt = (Point3d)xDataValue.Value;
                        if (pt.X > 0.0)
                        {
                            scale = pt.X;
                        }
                        if (pt.Y > 0.0)
                        {
                            scale = pt.Y;
                        }
                        if (pt.Z > 0.0)
                        {
                            scale = pt.Z;
                        }
                    }
                }
                else if (xDataValue.TypeCode == (int)DxfCode.ExtendedDataInteger16)
                {
                    if (xDataValue.Value?.ToString() == "8961")
                    {
                        readingParameters = true;
                        // The marker itself is skipped so it is not read as a parameter.
                        continue;
                    }
                }
                if (readingParameters)
                {
                    if (xDataValue.Value?.ToString() == "__selector__")
                    {
                        break;
                    }
                    // Blank values are skipped, and other type codes fall through the switch
                    // unused. A world-direction point seen after the marker still updates the
                    // scale for later reals, because it is checked first.
                    if (!string.IsNullOrWhiteSpace(xDataValue.Value?.ToString()))
                    {
                        switch (xDataValue.TypeCode)
                        {
                            case (int)DxfCode.ExtendedDataAsciiString:
                                {
                                    strName = xDataValue.Value.ToString();
                                    if (string.IsNullOrWhiteSpace(strName))
                                    {
                                        continue;
                                    }
                                    pipingData[strName] = -1;
                                }
                                break;
                            case (int)DxfCode.ExtendedDataReal:
                                // The real replaces the -1 placeholder of the most recent name.
                                var value = (double)xDataValue.Value;
                                pipingData[strName] = value * scale;
                                break;
                        }
                    }
                }
            }
            return pipingData;
        }
    }
}
