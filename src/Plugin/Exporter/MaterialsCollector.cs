using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using RepoFileExporter;
using RepoFileExporter.dataStructures;
using static Plugin.Utils.Extensions;
using Exception = System.Exception;
using Color = System.Drawing.Color;

namespace Plugin.Exporter
{
    /// <summary>
    /// Turns entity materials and colours into exporter materials. Each source material or colour
    /// is cached, so it is added to the exporter only once per collector.
    /// </summary>
    class MaterialsCollector
    {
        private readonly AbstractDataExporter exporter;
        private readonly List<BlockReference> blocks;
        private Dictionary<ObjectId, CivilExporter.LayerEntry> layerIdTolayerEntry;

        private readonly Dictionary<ObjectId, int> materialMapping = new Dictionary<ObjectId, int>();
        private readonly Dictionary<string, int> colorMapping = new Dictionary<string, int>();

        internal MaterialsCollector(AbstractDataExporter exporter, List<BlockReference> blocks, Dictionary<ObjectId, CivilExporter.LayerEntry> layerIdTolayerEntry)
        {
            this.exporter = exporter;
            this.blocks = blocks;
            this.layerIdTolayerEntry = layerIdTolayerEntry;
        }

        /// <summary>
        /// Returns -1 when the entity has no material, or its material id doesn't open as a
        /// Material. Materials named ByBlock, ByLayer or Global fall back to the entity's colour.
        /// </summary>
        internal int AddMatFromEntity(Entity ent, Transaction tr)
        {
            var matId = -1;

            if (!ent.MaterialId.IsNull)
            {
                var civilMat = tr.GetObject(ent.MaterialId, OpenMode.ForRead) as Material;

                if (civilMat != null)
                {
                    switch (civilMat.Name)
                    {
                        case "ByBlock":
                        case "ByLayer":
                        case "Global":
                            matId = AddMatFromColorProp(ent);
                            break;
                        default:
                            matId = AddMatFromCivilMat(civilMat);
                            break;
                    }
                }
            }
            return matId;
        }

        /// <summary>
        /// Keyed by material object, so entities sharing a material also share one exporter
        /// material.
        /// </summary>
        private int AddMatFromCivilMat(Material cMat)
        {
            if (!materialMapping.TryGetValue(cMat.ObjectId, out var matId))
            {
                // Transparency is one minus opacity; for example, a material at 0.75 opacity
                // exports with 0.25 transparency.
                matId = exporter.AddMaterial(
                    cMat.Diffuse.Color.Color.GetColorList(),
                    cMat.Specular.Color.Color.GetColorList(),
                    null,
                    cMat.Ambient.Color.GetColorList(),
                    1.0f - (float)cMat.Opacity.Percentage, //repo transparency is the reverse of opacity
                    (float)cMat.Reflectivity);
                materialMapping.Add(cMat.Id, matId);
            }
            return matId;
        }

        /// <summary>
        /// Returns -1 when a ByBlock colour finds no block reference, or a ByLayer layer entry is
        /// null.
        /// </summary>
        private int AddMatFromColorProp(Entity ent)
        {
            int matId = -1;
            var entColor = ent.Color;
            var colMethod = entColor.ColorMethod;
            switch (colMethod)
            {
                case ColorMethod.ByBlock:
                    // Takes the colour of the first block reference whose name matches the
                    // entity's BlockName.
                    var parent = blocks.FirstOrDefault(b => { return b.Name == ent.BlockName; });
                    if (parent != null)
                    {
                        var col = parent.Color.ColorValue;
                        matId = AddMatFromColorVal(col);
                    }
                    break;
                case ColorMethod.ByLayer:
                    // The dictionary indexer throws if the entity's layer id is not in the map.
                    var layer = layerIdTolayerEntry[ent.LayerId].layer;
                    if (layer != null)
                    {
                        Color col = layer.Color.ColorValue;
                        matId = AddMatFromColorVal(col);
                    }
                    break;
                default:
                    matId = AddMatFromColorVal(entColor.ColorValue);
                    break;
            }
            return matId;
        }
        /// <summary>
        /// Keyed by Color.Name, so equal colours reuse one material. Diffuse and specular are both
        /// the colour itself.
        /// </summary>
        private int AddMatFromColorVal(Color col)
        {
            int matId;
            if (!colorMapping.TryGetValue(col.Name, out matId))
            {
                var diffuse = col.GetColorList();
                var specular = col.GetColorList();
                matId = exporter.AddMaterial(diffuse, specular);
                colorMapping.Add(col.Name, matId);
            }
            return matId;
        }
    }
}
