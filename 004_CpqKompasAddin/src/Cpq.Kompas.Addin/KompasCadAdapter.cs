/*
 * Builds a preview scene for one KOMPAS-3D document by exporting it to a temporary binary STL,
 * parsing that file with StlReader and wrapping the mesh in a single-node scene with one default
 * material. ExtractScene picks the tessellation sag and angle from the level-of-detail preset, and
 * TryTessellate tries the API7 export before falling back to API5. When the document is not 3D or
 * no usable mesh comes out, a placeholder box taken from the demo adapter is used instead, so the
 * scene always has one prototype, and the reason is stored on the node. Native glTF export always
 * reports failure, which sends callers to the STL path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Cpq.Core.Adapters;
using Cpq.Core.Models;
using KompasAPI7;
using Kompas6Constants;
using Kompas6API5;

namespace Cpq.Kompas.Addin
{
    /// <summary>
    /// КОМПАС-3D v22: сцена для превью SceneIR через STL-тесселяцию.
    /// Сначала API7 ConvertToAdditionFormat(STL), затем API5 SaveAsToAdditionFormat.
    /// </summary>
    public sealed class KompasCadAdapter : ICADAdapter
    {
        /// <summary>
        /// Both export paths use these constants: TryWriteStlApi7 casts them to the API7 enums, and
        /// TryWriteStlApi5 writes them as raw numbers, so the two calls request the same format and
        /// step mode.
        /// </summary>
        const short FormatStl = 6;
        const int StepSagAndAngle = 3;

        /// <summary>
        /// All exports and document info refer to this one document, which is fixed at
        /// construction.
        /// </summary>
        readonly IKompasDocument _document;

        public KompasCadAdapter(IKompasDocument document)
        {
            _document = document;
        }

        public CadDocumentInfo GetActiveDocument()
        {
            // When the document has no path, the name becomes "Document" and FilePath keeps
            // whatever PathOf returned.
            var path = KompasHost.PathOf(_document);
            return new CadDocumentInfo
            {
                Name = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(path) ? "Document" : path),
                FilePath = path,
                Is3D = KompasHost.Is3D(_document)
            };
        }

        /// <summary>
        /// Always returns false with an explanatory error, which steers callers to ExtractScene.
        /// </summary>
        public bool TryNativeGltfExport(string glbPath, ExportOptions options, out string error)
        {
            error = "КОМПАС-3D v22: нативный экспорт glTF недоступен, используется STL-тесселяция";
            return false;
        }

        // ----------------------------------------------------------- scene IR

        public CadSceneIR ExtractScene(ExportOptions options, IProgress<ExportProgress> progress)
        {
            // Progress is reported only twice: at 18 before tessellation and at 35 once the scene
            // is assembled.
            progress?.Report(new ExportProgress { Percent = 18, Stage = "Тесселяция КОМПАС-3D (STL)" });

            var info = GetActiveDocument();
            var materials = new List<DriveMaterial>
            {
                new DriveMaterial
                {
                    Name = "Default",
                    Pbr = new DrivePbr { BaseColor = new[] { 0.72, 0.74, 0.76, 1 }, Metallic = 0.35, Roughness = 0.45 }
                }
            };

            var prototypes = new List<CadMeshPrototype>();
            var nodes = new List<DriveNode>();

            // The same sag value is recorded in the metadata as facetTolerance, so the metadata
            // describes the mesh that was actually requested.
            var sag = MapSag(options.Lod);
            string meshWarn = null;
            if (!info.Is3D)
            {
                meshWarn = "документ не 3D (деталь / сборка)";
            }
            else
            {
                var geom = TryTessellate(sag, MapAngle(options.Lod), out meshWarn);
                // Fewer than three indices means there is no whole triangle, and the placeholder
                // below is used instead.
                if (geom != null && geom.Triangles.Length >= 3)
                {
                    prototypes.Add(new CadMeshPrototype
                    {
                        Id = "body",
                        Geometry = geom,
                        BBox = Bounds(geom.Positions)
                    });
                    nodes.Add(new DriveNode
                    {
                        Name = info.Name,
                        Model = "body",
                        Appearance = "Default",
                        UserData = new Dictionary<string, string> { ["kompasSource"] = "stl" }
                    });
                }
            }

            // This branch runs for non-3D documents, failed exports and meshes too small to use;
            // the node note records meshWarn, or "no mesh" when no warning was set.
            if (prototypes.Count == 0)
            {
                prototypes.Add(new CadMeshPrototype
                {
                    Id = "body",
                    Geometry = MakePlaceholderBox(),
                    BBox = new[] { -1.0, -1, -1, 1, 1, 1 }
                });
                nodes.Add(new DriveNode
                {
                    Name = info.Name,
                    Model = "body",
                    Appearance = "Default",
                    UserData = new Dictionary<string, string> { ["note"] = "placeholder: " + (meshWarn ?? "no mesh") }
                });
            }

            // Detail shows the warning when there is one, and otherwise the triangle count, which
            // is the index count divided by three.
            progress?.Report(new ExportProgress
            {
                Percent = 35,
                Stage = "Scene IR ready",
                Detail = meshWarn ?? string.Format("triangles={0}", prototypes.Sum(p => p.Geometry.Triangles.Length / 3))
            });

            return new CadSceneIR
            {
                Document = info,
                Materials = materials,
                Prototypes = prototypes,
                Root = new DriveNode
                {
                    Name = info.Name,
                    Children = nodes,
                    UserData = new Dictionary<string, string> { ["source"] = "KOMPAS-3D" }
                },
                TriangleCount = prototypes.Sum(p => p.Geometry.Triangles.Length / 3),
                Metadata = new Dictionary<string, string>
                {
                    ["lod"] = options.Lod.ToString(),
                    ["cad"] = "KOMPAS-3D v22",
                    ["facetTolerance"] = sag.ToString(CultureInfo.InvariantCulture)
                }
            };
        }

        // ----------------------------------------------------------- helpers

        private DriveGeometry TryTessellate(double sag, double angle, out string warning)
        {
            // A GUID in the file name keeps concurrent exports from colliding; the finally block
            // deletes the file whatever the outcome.
            var stl = Path.Combine(Path.GetTempPath(), "cpq_kompas_" + Guid.NewGuid().ToString("N") + ".stl");
            try
            {
                // API5 runs only if API7 fails. When both fail, their warnings are joined with ";
                // "; when API5 succeeds, the API7 warning is cleared.
                if (!TryWriteStlApi7(stl, sag, angle, out warning))
                {
                    if (!TryWriteStlApi5(stl, sag, angle, out var apiWarn))
                    {
                        warning += "; " + apiWarn;
                        return null;
                    }

                    warning = null;
                }

                // Exceptions thrown while parsing are caught below and become an "STL:" warning
                // with a null result.
                var geom = StlReader.Read(File.ReadAllBytes(stl));
                if (geom == null)
                {
                    warning = "STL пустой или повреждён";
                }
                return geom;
            }
            catch (Exception ex)
            {
                // The inner exception's message is used when there is one, otherwise the outer
                // message.
                warning = "STL: " + (ex.InnerException?.Message ?? ex.Message);
                return null;
            }
            finally
            {
                // Errors during cleanup are ignored so they cannot replace the result or the
                // warning.
                try { if (File.Exists(stl)) File.Delete(stl); } catch { }
            }
        }

        /// <summary>API7 ConvertToAdditionFormat(STL) с AdditionConvertParameters (SAG + угол).</summary>
        private bool TryWriteStlApi7(string stl, double sag, double angle, out string warning)
        {
            warning = null;
            try
            {
                // Both interfaces are needed: one supplies the parameter object and the other
                // performs the conversion.
                var doc1 = _document as IKompasDocument1;
                var doc3d = _document as IKompasDocument3D1;
                if (doc1 == null || doc3d == null)
                {
                    warning = "API7 IKompasDocument3D1 недоступен";
                    return false;
                }

                var pConvert = doc1.GetInterface(KompasAPIObjectTypeEnum.ksObjectAdditionConvertParameters)
                    as AdditionConvertParameters;
                if (pConvert == null)
                {
                    warning = "API7 AdditionConvertParameters недоступен";
                    return false;
                }

                pConvert.Format = (ksKOMPASConverterEnum)FormatStl;
                pConvert.FormatBinary = true;
                pConvert.StepType = (Kompas6Constants3D.ksStepTypeEnum)StepSagAndAngle;
                pConvert.Step = sag;
                pConvert.Angle = angle;

                // A true return alone is not enough; the file must also exist before it is read.
                if (!doc3d.ConvertToAdditionFormat(stl, pConvert) || !File.Exists(stl))
                {
                    warning = "API7 ConvertToAdditionFormat(STL) вернул false";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                warning = "API7 STL: " + (ex.InnerException?.Message ?? ex.Message);
                return false;
            }
        }

        /// <summary>План Б: ksDocument3D.SaveAsToAdditionFormat(STL) через IDispatch API5.</summary>
        private bool TryWriteStlApi5(string stl, double sag, double angle, out string warning)
        {
            warning = null;
            try
            {
                var api5 = KompasHost.ToApi5Document3D(_document);
                if (api5 == null)
                {
                    warning = "API5 ksDocument3D недоступен";
                    return false;
                }

                var param = api5.AdditionFormatParam() as ksAdditionFormatParam;
                if (param == null)
                {
                    warning = "API5 AdditionFormatParam недоступен";
                    return false;
                }

                // Init runs before the fields are set, so the values below override whatever
                // defaults it applies.
                param.Init();
                param.format = FormatStl;
                param.formatBinary = true;
                param.stepType = StepSagAndAngle;
                param.step = sag;
                param.angle = angle;

                if (!api5.SaveAsToAdditionFormat(stl, param) || !File.Exists(stl))
                {
                    warning = "API5 SaveAsToAdditionFormat(STL) вернул false";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                warning = "API5 STL: " + (ex.InnerException?.Message ?? ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Values fall as the preset gets finer; any preset not listed gets 0.05, which lies
        /// between Preview and Viewing.
        /// </summary>
        private static double MapSag(LodPreset lod)
        {
            switch (lod)
            {
                case LodPreset.Draft: return 1.0;
                case LodPreset.Preview: return 0.1;
                case LodPreset.Viewing: return 0.02;
                case LodPreset.Accurate: return 0.005;
                default: return 0.05;
            }
        }

        /// <summary>
        /// The angle follows the same preset order as MapSag and is passed alongside it; unlisted
        /// presets get 4.
        /// </summary>
        private static double MapAngle(LodPreset lod)
        {
            switch (lod)
            {
                case LodPreset.Draft: return 15;
                case LodPreset.Preview: return 5;
                case LodPreset.Viewing: return 2;
                case LodPreset.Accurate: return 1;
                default: return 4;
            }
        }

        private static double[] Bounds(float[] pos)
        {
            // Fewer than three floats means there is no vertex, so a box from -1 to 1 on each axis
            // is returned.
            if (pos.Length < 3)
            {
                return new[] { -1.0, -1, -1, 1, 1, 1 };
            }

            double minX = pos[0], minY = pos[1], minZ = pos[2];
            double maxX = minX, maxY = minY, maxZ = minZ;
            // Walks whole x, y, z triplets, and any trailing partial triplet is ignored; the
            // result lists min x, y, z and then max x, y, z.
            for (var i = 0; i + 2 < pos.Length; i += 3)
            {
                minX = Math.Min(minX, pos[i]); maxX = Math.Max(maxX, pos[i]);
                minY = Math.Min(minY, pos[i + 1]); maxY = Math.Max(maxY, pos[i + 1]);
                minZ = Math.Min(minZ, pos[i + 2]); maxZ = Math.Max(maxZ, pos[i + 2]);
            }

            return new[] { minX, minY, minZ, maxX, maxY, maxZ };
        }

        private static DriveGeometry MakePlaceholderBox()
        {
            // Takes the first prototype of the demo scene, clones its positions so this geometry
            // has its own array, and sets the appearance to the Default material name.
            var src = new DemoCadAdapter("DemoAssembly").ExtractScene(new ExportOptions(), null).Prototypes[0].Geometry;
            return new DriveGeometry
            {
                Positions = (float[])src.Positions.Clone(),
                Normals = src.Normals,
                Triangles = src.Triangles,
                AppearanceName = "Default"
            };
        }
    }
}
