/*
 * Adapts an open T-FLEX CAD document to the ICADAdapter contract in two ways. TryNativeGltfExport
 * drives the CAD's own glTF exporter into a temporary folder and repacks what it produced into a
 * single GLB file. ExtractScene walks 3D operations, facets each body into flat vertex arrays and
 * assembles a scene of prototypes and nodes. Both paths read the level-of-detail preset from
 * ExportOptions and turn it into facet settings through the static Map/Apply helpers. ExtractScene
 * degrades step by step: it uses placeholder boxes per 3D fragment when no body meshes, then a
 * single placeholder for the document; the only shared state is the constructor's document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Cpq.Core.Adapters;
using Cpq.Core.Gltf;
using Cpq.Core.Models;
using TFlex.Model;
using TFlex.Model.Model3D;
using TFlex.Model.Model3D.Geometry;
using FacetType = TFlex.Configuration.FacetType;

namespace Cpq.TFlex.Addin
{
    public sealed class TFlexCadAdapter : ICADAdapter
    {
        /// <summary>
        /// The document every method reads; it is set once in the constructor and not replaced.
        /// </summary>
        private readonly Document _document;

        public TFlexCadAdapter(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// When the document has no file name, Name falls back to "Document" and FilePath to an
        /// empty string. Is3D is set to true regardless of content. Name drops folder and
        /// extension, so a file "gear.grb" yields "gear".
        /// </summary>
        public CadDocumentInfo GetActiveDocument()
        {
            return new CadDocumentInfo
            {
                Name = Path.GetFileNameWithoutExtension(_document.FileName ?? "Document"),
                FilePath = _document.FileName ?? string.Empty,
                Is3D = true,
            };
        }

        /// <summary>
        /// Returns true only after a GLB has been written to glbPath; on false, error holds a
        /// message prefixed by the attempt label where the failure was detected. Two attempts run
        /// in order, plain glTF with side files and then the exporter's archive mode, and the first
        /// that produces a valid GLB wins. The temporary folder is removed in finally on every exit
        /// path, with delete errors ignored.
        /// </summary>
        public bool TryNativeGltfExport(string glbPath, ExportOptions options, out string error)
        {
            error = null;
            string tempDir = null;
            try
            {
                // A fresh GUID-named folder per call keeps repeated or concurrent exports from
                // reading each other's output.
                tempDir = Path.Combine(Path.GetTempPath(), "lf_gltf_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                string gltfPath = Path.Combine(tempDir, "model.gltf");

                // Each tuple is (label used in error text, value for the exporter's Archive flag).
                // A later attempt overwrites error, so after both fail only the last message
                // survives.
                foreach (var (attempt, archive) in new[] { ("gltf+bin", false), ("gltf-zip", true) })
                {
                    try
                    {
                        // Clears files left by the previous attempt so the file-selection step
                        // below cannot pick up stale output.
                        foreach (string f in Directory.GetFiles(tempDir))
                        {
                            try { File.Delete(f); } catch { }
                        }

                        var exporter = new ExportToGltf2(_document)
                        {
                            ExportTextures = options.ExportTextures
                                ? TextureExportMode.ExportedTexturesAny
                                : TextureExportMode.NoTextures,
                            ExportMaterials = true,
                            ExportDecorations = true,
                            ExportSections = false,
                            ExportModelEdges = true,
                            Archive = archive,
                        };
                        exporter.ExportVisibleOnly = !options.IncludeHidden;
                        // Facet type and the finer tolerances come from the same LOD preset;
                        // ApplyFacetQuality runs after these setters, so its values are applied
                        // last.
                        exporter.Facet = MapFacet(options.Lod);
                        exporter.UniformMesh = false;
                        exporter.Simplification = ExportToFacet.SimplificationType.NoSimplification;
                        ApplyFacetQuality(exporter, options.Lod);

                        // In archive mode the exporter is given a .zip path; otherwise it gets the
                        // .gltf path and may write extra files beside it.
                        string outPath = archive ? Path.Combine(tempDir, "model.zip") : gltfPath;
                        if (!exporter.Export(outPath))
                        {
                            error = attempt + ": Export returned false";
                            continue;
                        }

                        // Picks the output to convert: files of 32 bytes or less are ignored, the
                        // file at outPath is preferred, and otherwise the largest remaining file
                        // is taken. For example, with model.gltf at 2 KB and model.bin at 500 KB,
                        // model.gltf is chosen; if model.gltf were missing, model.bin would be.
                        var produced = Directory.GetFiles(tempDir)
                            .Select(p => new FileInfo(p))
                            .Where(fi => fi.Length > 32)
                            .OrderByDescending(fi => string.Equals(fi.FullName, outPath, StringComparison.OrdinalIgnoreCase))
                            .ThenByDescending(fi => fi.Length)
                            .FirstOrDefault();
                        if (produced == null)
                        {
                            error = attempt + ": no output file";
                            continue;
                        }

                        byte[] glbBytes;
                        try
                        {
                            glbBytes = GltfToGlbConverter.FromFile(produced.FullName);
                        }
                        catch (Exception ex)
                        {
                            // Reads the leading bytes of the chosen file so the error can describe
                            // its signature. Only files over 32 bytes pass the filter above, so
                            // this buffer is 8 bytes here.
                            byte[] head = new byte[Math.Min(8, (int)produced.Length)];
                            using (var fs = produced.OpenRead())
                            {
                                fs.Read(head, 0, head.Length);
                            }
                            error = attempt + ": convert failed (" + ex.Message
                                + "), magic=" + GltfToGlbConverter.DescribeMagic(head);
                            continue;
                        }

                        // A GLB container begins with the ASCII bytes "glTF". Results shorter than
                        // 64 bytes or without that prefix are rejected, so a broken conversion is
                        // not written to glbPath.
                        if (glbBytes.Length < 64 || glbBytes[0] != 'g' || glbBytes[1] != 'l' || glbBytes[2] != 'T' || glbBytes[3] != 'F')
                        {
                            error = attempt + ": packed result is not GLB";
                            continue;
                        }

                        // glbPath is written only once validation passes, and any existing file
                        // there is overwritten.
                        File.WriteAllBytes(glbPath, glbBytes);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure inside an attempt records the inner exception's
                        // message when there is one. Control then falls through to the next
                        // attempt instead of aborting.
                        error = (ex.InnerException ?? ex).Message;
                    }
                }

                // Keeps the last attempt's message; the generic text applies only when no message
                // was recorded.
                error = error ?? "ExportToGltf2 failed";
                return false;
            }
            catch (Exception ex)
            {
                // Reached for failures outside the attempt loop, such as creating the temporary
                // folder.
                error = ex.InnerException?.Message ?? ex.Message;
                return false;
            }
            finally
            {
                if (tempDir != null)
                {
                    try { Directory.Delete(tempDir, true); } catch { }
                }
            }
        }

        /// <summary>
        /// Builds the scene from per-body tessellation, reporting progress between 18 and 35
        /// percent. Each usable facet result becomes one prototype plus one child node under a root
        /// named after the document, all sharing the single "Default" material. Failures on single
        /// operations or bodies are skipped silently. A failure of the enumeration itself is
        /// reported as a warning, and the bodies collected so far are kept.
        /// </summary>
        public CadSceneIR ExtractScene(ExportOptions options, IProgress<ExportProgress> progress)
        {
            progress?.Report(new ExportProgress
            {
                Percent = 18,
                Stage = "Reading T-FLEX operations",
            });

            // The only material; every node and geometry refers to it by the name "Default".
            var materials = new List<DriveMaterial>();
            materials.Add(new DriveMaterial
            {
                Name = "Default",
                Pbr = new DrivePbr
                {
                    BaseColor = new[] { 0.72, 0.74, 0.76, 1.0 },
                    Metallic = 0.35,
                    Roughness = 0.45,
                },
            });

            var prototypes = new List<CadMeshPrototype>();
            var nodes = new List<DriveNode>();

            // The same LOD preset drives this tolerance and is recorded in Metadata, so consumers
            // can see how fine the mesh is.
            double tol = MapFacetTolerance(options.Lod);
            int bodiesExported = 0;
            int skipped = 0;

            try
            {
                IEnumerable<Operation> ops;
                // If the operation-list call throws, the document's own Operations collection
                // filtered to Operation is used instead. A null result is treated as empty.
                try
                {
                    ops = Document3D.GetOperations(_document) ?? Array.Empty<Operation>();
                }
                catch
                {
                    ops = _document.Operations.OfType<Operation>();
                }

                foreach (Operation op in ops)
                {
                    if (op == null)
                    {
                        continue;
                    }

                    try
                    {
                        // An operation is skipped only when hidden objects are excluded and both
                        // visibility flags are false. If reading the flags throws, the operation
                        // is treated as visible.
                        if (!options.IncludeHidden && !op.Visible && !op.VisibleInScene)
                        {
                            skipped++;
                            continue;
                        }
                    }
                    catch { }

                    ModelSolid solid = null;
                    try
                    {
                        solid = op.Geometry?.Solid;
                    }
                    catch { }

                    // Operations without geometry, or whose geometry access throws, are passed
                    // over without counting as skipped.
                    if (solid == null || solid.Length <= 0)
                    {
                        continue;
                    }

                    for (int bi = 0; bi < solid.Length; bi++)
                    {
                        ModelBody body = null;
                        try
                        {
                            body = solid[bi];
                        }
                        catch
                        {
                            continue;
                        }

                        if (body == null)
                        {
                            continue;
                        }

                        // Percent climbs by one per exported body from 20 and stops at 35. For
                        // example, the 4th body (bodiesExported 3) reports 23, and every body from
                        // the 16th on reports 35.
                        progress?.Report(new ExportProgress
                        {
                            Percent = 20 + Math.Min(15, bodiesExported),
                            Stage = "Tessellating",
                            Detail = SafeName(op, "Op_" + bodiesExported),
                        });

                        var geom = TryFacetBody(body, tol);
                        // A result with fewer than three indices holds no full triangle and is
                        // counted as skipped.
                        if (geom == null || geom.Triangles.Length < 3)
                        {
                            skipped++;
                            continue;
                        }

                        // Ids use the running body count, so they are unique and match the node's
                        // Model reference. Node names come from the operation, so they may repeat
                        // when one operation has several bodies.
                        string protoId = "body_" + bodiesExported;
                        string nodeName = SafeName(op, "Body_" + bodiesExported);
                        prototypes.Add(new CadMeshPrototype
                        {
                            Id = protoId,
                            Geometry = geom,
                            BBox = Bounds(geom.Positions),
                        });
                        nodes.Add(new DriveNode
                        {
                            Name = nodeName,
                            Model = protoId,
                            Appearance = "Default",
                            UserData = new Dictionary<string, string>
                            {
                                ["tflexType"] = op.GetType().Name,
                                ["id"] = op.ObjectId.ToString(),
                            },
                        });
                        bodiesExported++;
                        // At 2000 bodies the inner loop ends, and the matching check after it ends
                        // the outer loop too, capping the scene size.
                        if (bodiesExported >= 2000)
                        {
                            break;
                        }
                    }

                    if (bodiesExported >= 2000)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                progress?.Report(new ExportProgress
                {
                    Percent = 30,
                    Stage = "Tessellation warning",
                    Detail = ex.Message,
                });
            }

            // Fallback when no body could be faceted: each 3D fragment gets a unit placeholder box
            // and a node flagged with a note. Any exception silently stops this pass.
            // bodiesExported is still 0 here, so ids start at frag_0, and the loop stops after 201
            // fragments because the check runs after the increment and needs a count above 200.
            if (prototypes.Count == 0)
            {
                try
                {
                    foreach (Fragment3D frag in Document3D.GetFragments3D(_document))
                    {
                        string nodeName = SafeName(frag, "Fragment_" + bodiesExported);
                        string protoId = "frag_" + bodiesExported;
                        prototypes.Add(new CadMeshPrototype
                        {
                            Id = protoId,
                            Geometry = MakePlaceholderBox(1f),
                            BBox = new double[] { -1, -1, -1, 1, 1, 1 },
                        });
                        nodes.Add(new DriveNode
                        {
                            Name = nodeName,
                            Model = protoId,
                            Appearance = "Default",
                            UserData = new Dictionary<string, string>
                            {
                                ["tflexType"] = frag.GetType().Name,
                                ["note"] = "placeholder-until-glb",
                            },
                        });
                        bodiesExported++;
                        if (bodiesExported > 200)
                        {
                            break;
                        }
                    }
                }
                catch
                {
                }
            }

            // Last resort so the scene is never empty: one placeholder box named after the
            // document.
            if (prototypes.Count == 0)
            {
                prototypes.Add(new CadMeshPrototype
                {
                    Id = "body",
                    Geometry = MakePlaceholderBox(1f),
                    BBox = new double[] { -1, -1, -1, 1, 1, 1 },
                });
                nodes.Add(new DriveNode
                {
                    Name = GetActiveDocument().Name,
                    Model = "body",
                    Appearance = "Default",
                });
            }

            // Detail reports the prototype count, placeholders included, next to the number of
            // skipped operations and bodies.
            progress?.Report(new ExportProgress
            {
                Percent = 35,
                Stage = "Scene IR ready",
                Detail = string.Format("bodies={0}, skipped={1}", prototypes.Count, skipped),
            });

            // TriangleCount divides each prototype's index count by three, so 36 indices for a box
            // give 12 triangles.
            return new CadSceneIR
            {
                Document = GetActiveDocument(),
                Materials = materials,
                Prototypes = prototypes,
                Root = new DriveNode
                {
                    Name = GetActiveDocument().Name,
                    Children = nodes,
                    UserData = new Dictionary<string, string> { ["source"] = "T-FLEX CAD" },
                },
                TriangleCount = prototypes.Sum(p => p.Geometry.Triangles.Length / 3),
                Metadata = new Dictionary<string, string>
                {
                    ["lod"] = options.Lod.ToString(),
                    ["cad"] = "T-FLEX CAD 18",
                    ["facetTolerance"] = tol.ToString(CultureInfo.InvariantCulture),
                },
            };
        }

        /// <summary>
        /// Returns a non-indexed mesh: every facet triangle gets three new vertices, and the
        /// indices simply count 0,1,2,3 and so on. N triangles therefore give 3N vertices, 9N
        /// position floats and 3N indices. Any exception during faceting or copying returns null,
        /// which ExtractScene counts as skipped.
        /// </summary>
        private static DriveGeometry TryFacetBody(BaseBody body, double tolerance)
        {
            try
            {
                var mesh = body.Facet(tolerance, true, true);
                if (mesh == null || mesh.Count <= 0)
                {
                    return null;
                }

                // Capacities assume nine floats (three xyz vertices) and three indices per
                // triangle.
                var positions = new List<float>(mesh.Count * 9);
                var normals = new List<float>(mesh.Count * 9);
                var indices = new List<int>(mesh.Count * 3);
                int vi = 0;
                foreach (FacetTriangle tri in mesh)
                {
                    AppendVertex(positions, normals, tri.P1, tri.N1);
                    AppendVertex(positions, normals, tri.P2, tri.N2);
                    AppendVertex(positions, normals, tri.P3, tri.N3);
                    indices.Add(vi++);
                    indices.Add(vi++);
                    indices.Add(vi++);
                }

                return new DriveGeometry
                {
                    Positions = positions.ToArray(),
                    Normals = normals.ToArray(),
                    Triangles = indices.ToArray(),
                    AppearanceName = "Default",
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Coordinates are narrowed from double to float.
        /// </summary>
        private static void AppendVertex(List<float> positions, List<float> normals, Point3D p, Direction n)
        {
            positions.Add((float)p.X);
            positions.Add((float)p.Y);
            positions.Add((float)p.Z);
            try
            {
                normals.Add((float)n.X);
                normals.Add((float)n.Y);
                normals.Add((float)n.Z);
            }
            catch
            {
                // If reading the normal throws, the +Z direction (0, 0, 1) is written in its
                // place.
                normals.Add(0f);
                normals.Add(0f);
                normals.Add(1f);
            }
        }

        /// <summary>
        /// Maps LOD to the exporter's coarse facet type. Quality and Production share High, and any
        /// unlisted value falls back to Medium.
        /// </summary>
        private static FacetType MapFacet(LodPreset lod)
        {
            switch (lod)
            {
                case LodPreset.Preview360:
                    return FacetType.Low;
                case LodPreset.Standard:
                    return FacetType.Medium;
                case LodPreset.Quality:
                    return FacetType.High;
                case LodPreset.Production:
                    return FacetType.High;
                default:
                    return FacetType.Medium;
            }
        }

        /// <summary>T-FLEX facet tolerance: smaller = finer mesh.</summary>
        private static double MapFacetTolerance(LodPreset lod)
        {
            // Unlisted presets get 0.05, between Standard and Quality. The chosen value is also
            // written to the scene's Metadata.
            switch (lod)
            {
                case LodPreset.Preview360:
                    return 1.0;
                case LodPreset.Standard:
                    return 0.1;
                case LodPreset.Quality:
                    return 0.02;
                case LodPreset.Production:
                    return 0.005;
                default:
                    return 0.05;
            }
        }

        /// <summary>
        /// Sets the exporter's finer limits per preset. The same angle is used for face-plane and
        /// edge-chord deviation, and face and edge tolerances are equal in every case. Values
        /// shrink as quality rises: Preview360 uses 15 and 0.5, while Production uses 1 and 0.005.
        /// </summary>
        private static void ApplyFacetQuality(ExportToGltf2 exporter, LodPreset lod)
        {
            double angle;
            double tol;
            double edgeTol;
            switch (lod)
            {
                case LodPreset.Preview360:
                    angle = 15;
                    tol = 0.5;
                    edgeTol = 0.5;
                    break;
                case LodPreset.Standard:
                    angle = 5;
                    tol = 0.08;
                    edgeTol = 0.08;
                    break;
                case LodPreset.Quality:
                    angle = 2;
                    tol = 0.02;
                    edgeTol = 0.02;
                    break;
                case LodPreset.Production:
                    angle = 1;
                    tol = 0.005;
                    edgeTol = 0.005;
                    break;
                default:
                    angle = 4;
                    tol = 0.05;
                    edgeTol = 0.05;
                    break;
            }

            // If a setter throws, the remaining setters are skipped and the exporter keeps the
            // values it already had; the export still proceeds.
            try
            {
                exporter.FacePlaneAngle = angle;
                exporter.EdgeChordAngle = angle;
                exporter.FaceTolerance = tol;
                exporter.EdgeTolerance = edgeTol;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns an axis-aligned box as {minX, minY, minZ, maxX, maxY, maxZ}, so positions
        /// {1,2,3, -1,5,0} give {-1,2,0, 1,5,3}. Input with less than one full xyz triple yields
        /// the default ±1 cube, and trailing floats beyond the last full triple are ignored.
        /// </summary>
        private static double[] Bounds(float[] pos)
        {
            if (pos.Length < 3)
            {
                return new double[] { -1, -1, -1, 1, 1, 1 };
            }

            double minX = pos[0], minY = pos[1], minZ = pos[2];
            double maxX = minX, maxY = minY, maxZ = minZ;
            for (int i = 0; i + 2 < pos.Length; i += 3)
            {
                minX = Math.Min(minX, pos[i]);
                maxX = Math.Max(maxX, pos[i]);
                minY = Math.Min(minY, pos[i + 1]);
                maxY = Math.Max(maxY, pos[i + 1]);
                minZ = Math.Min(minZ, pos[i + 2]);
                maxZ = Math.Max(maxZ, pos[i + 2]);
            }

            return new[] { minX, minY, minZ, maxX, maxY, maxZ };
        }

        /// <summary>
        /// Tries the object's Name, then the DisplayName of an Operation, then the fallback. Blank
        /// values and exceptions move on to the next choice, and only the first two are sanitized.
        /// </summary>
        private static string SafeName(ModelObject obj, string fallback)
        {
            try
            {
                string n = obj.Name;
                if (!string.IsNullOrWhiteSpace(n))
                {
                    return Sanitize(n);
                }
            }
            catch
            {
            }

            try
            {
                Operation op = obj as Operation;
                if (op != null && !string.IsNullOrWhiteSpace(op.DisplayName))
                {
                    return Sanitize(op.DisplayName);
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_' and trims
        /// surrounding whitespace, so "Bolt:M8 " becomes "Bolt_M8" on Windows.
        /// </summary>
        private static string Sanitize(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            return name.Trim();
        }

        /// <summary>
        /// Takes the first prototype geometry of a demo scene and scales its positions. Only the
        /// positions are cloned; the Normals and Triangles arrays are shared with the demo
        /// geometry. Every call here passes 1, which leaves the box size unchanged.
        /// </summary>
        private static DriveGeometry MakePlaceholderBox(float scale)
        {
            var box = new DemoCadAdapter("DemoAssembly").ExtractScene(new ExportOptions(), null).Prototypes[0].Geometry;
            var pos = (float[])box.Positions.Clone();
            for (int i = 0; i < pos.Length; i++)
            {
                pos[i] *= scale;
            }

            return new DriveGeometry
            {
                Positions = pos,
                Normals = box.Normals,
                Triangles = box.Triangles,
                AppearanceName = "Default",
            };
        }
    }
}
