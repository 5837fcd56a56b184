/*
 * Turns the open SOLIDWORKS part or assembly into a one-mesh scene and can also write that scene
 * to a GLB file. TryNativeGltfExport calls ExtractScene. ExtractScene first reads triangles from
 * whole-component or whole-part tessellation. If that yields nothing, it walks each solid body
 * face by face. Every path feeds AppendTessArrays, which fills three shared lists (positions,
 * normals, indices) and applies a component's world transform when one is available. Problems are
 * reported through metadata keys such as "error" and "tessError" rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cpq.Core.Adapters;
using Cpq.Core.Gltf;
using Cpq.Core.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Cpq.SolidWorks.Addin
{
    /// <summary>
    /// SOLIDWORKS adapter implementing CADAdapter contract.
    /// Extracts scene IR and writes a GLB via SimpleGlbWriter.
    /// </summary>
    public sealed class SolidWorksCadAdapter : ICADAdapter
    {
        /// <summary>
        /// Source of every read; set once in the constructor and never null afterwards.
        /// </summary>
        private readonly ModelDoc2 _document;

        public SolidWorksCadAdapter(ModelDoc2 document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// The name comes from the saved file path, or from the title when the document has no
        /// path, with any extension removed; a blank result becomes "Document". Only drawings are
        /// reported as not 3D.
        /// </summary>
        public CadDocumentInfo GetActiveDocument()
        {
            var path = _document.GetPathName() ?? "";
            var title = _document.GetTitle() ?? "Document";
            var name = string.IsNullOrEmpty(path) ? Path.GetFileNameWithoutExtension(title) : Path.GetFileNameWithoutExtension(path);
            // This GetType is the ModelDoc2 member returning the document-type code compared with
            // swDocumentTypes_e, not Object.GetType.
            var type = _document.GetType();
            var is3D = type != (int)swDocumentTypes_e.swDocDRAWING;

            return new CadDocumentInfo
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Document" : name,
                FilePath = path,
                Is3D = is3D
            };
        }

        /// <summary>
        /// Builds the scene without progress reporting and serializes it, returning false with a
        /// message instead of throwing. Missing parent folders are created and an existing file is
        /// overwritten.
        /// </summary>
        public bool TryNativeGltfExport(string glbPath, ExportOptions options, out string error)
        {
            error = null;
            try
            {
                var scene = ExtractScene(options, null);
                // An empty scene's own "error" entry (drawing, no components, no triangles) is
                // passed through when present; otherwise a generic message is used.
                if (scene.TriangleCount <= 0 || scene.Prototypes.Count == 0)
                {
                    error = scene.Metadata.TryGetValue("error", out var err)
                        ? err
                        : "no tessellation triangles — cannot build GLB for Viewer";
                    return false;
                }

                var bytes = SimpleGlbWriter.FromScene(scene);
                // Output shorter than 64 bytes is treated as empty.
                if (bytes == null || bytes.Length < 64)
                {
                    error = "SimpleGlbWriter produced empty GLB";
                    return false;
                }

                var dir = Path.GetDirectoryName(glbPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllBytes(glbPath, bytes);
                // Success also requires that the written file exists and is not empty.
                return File.Exists(glbPath) && new FileInfo(glbPath).Length > 0;
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when there is one.
                error = ex.InnerException?.Message ?? ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Percent values reported here run from 18 up to at most 60. Failures inside are caught
        /// and recorded in metadata; the returned scene is either full or empty.
        /// </summary>
        public CadSceneIR ExtractScene(ExportOptions options, IProgress<ExportProgress> progress)
        {
            progress?.Report(new ExportProgress { Percent = 18, Stage = "Reading SOLIDWORKS bodies" });

            // One grey PBR material; every triangle is assigned to it, whatever appearance the
            // model has.
            var materials = new List<DriveMaterial>
            {
                new DriveMaterial
                {
                    Name = "Default",
                    Pbr = new DrivePbr { BaseColor = new[] { 0.72, 0.74, 0.76, 1.0 }, Metallic = 0.35, Roughness = 0.45 }
                }
            };

            var docInfo = GetActiveDocument();
            // Keys are case-insensitive. options.Lod is only recorded here and does not change
            // what is tessellated.
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["lod"] = options.Lod.ToString(),
                ["cad"] = "SOLIDWORKS"
            };

            // Drawings return an empty scene with an error before any tessellation.
            if (_document.GetType() == (int)swDocumentTypes_e.swDocDRAWING)
            {
                metadata["error"] = "3D preview export is for parts/assemblies only";
                return EmptyScene(docInfo, materials, metadata);
            }

            // Flat lists hold three floats per vertex in positions and normals and one index per
            // vertex; the large starting capacity limits regrowth on big models.
            var positions = new List<float>(262144);
            var normals = new List<float>(262144);
            var indices = new List<int>(262144);
            // Counts suppressed, hidden, failing or empty components, plus bodies whose face walk
            // threw.
            var skipped = 0;
            var tessComponents = 0;

            try
            {
                if (_document.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
                {
                    var asm = _document as AssemblyDoc;
                    if (asm != null)
                    {
                        // The argument true asks SOLIDWORKS for top-level components only.
                        var components = asm.GetComponents(true) as object[];
                        if (components == null || components.Length == 0)
                        {
                            metadata["error"] = "assembly has no components to tessellate";
                            return EmptyScene(docInfo, materials, metadata);
                        }

                        foreach (var obj in components)
                        {
                            // Entries that are not Component2 are passed over without being
                            // counted.
                            if (!(obj is Component2 comp))
                            {
                                continue;
                            }

                            try
                            {
                                if (IsSkippedComponent(comp, options))
                                {
                                    skipped++;
                                    continue;
                                }

                                // Percent rises by one for every two tessellated components and
                                // stops at 60; for example, 10 tessellated components give 25.
                                progress?.Report(new ExportProgress
                                {
                                    Percent = 20 + Math.Min(40, tessComponents / 2),
                                    Stage = "Tessellating",
                                    Detail = comp.Name2
                                });

                                // Null when no usable transform exists; vertices are then appended
                                // as read.
                                var xform = GetWorldTransform(comp);
                                // This holds the index count, not a vertex count. Since one index
                                // is added per vertex, comparing it afterwards shows whether this
                                // component produced anything.
                                var beforeVerts = indices.Count;

                                // 1) Component-level aggregate tessellation
                                AppendTessArrays(
                                    comp.GetTessTriangles(true),
                                    comp.GetTessNorms(),
                                    xform,
                                    positions,
                                    normals,
                                    indices);

                                // 2) Fallback: body/face enumeration when component tess is empty
                                if (indices.Count == beforeVerts)
                                {
                                    // Runs only when the component-level arrays added no
                                    // triangles.
                                    TryTessellateComponentBodies(
                                        comp,
                                        options,
                                        xform,
                                        positions,
                                        normals,
                                        indices,
                                        ref skipped);
                                }

                                // Each component adds one to exactly one of the two counters here.
                                if (indices.Count > beforeVerts)
                                {
                                    tessComponents++;
                                }
                                else
                                {
                                    skipped++;
                                }
                            }
                            catch
                            {
                                // A failure in one component is counted and the loop moves on to
                                // the next.
                                skipped++;
                            }
                        }
                    }
                }
                else if (_document is PartDoc part)
                {
                    progress?.Report(new ExportProgress { Percent = 22, Stage = "Tessellating part" });
                    // Part coordinates are used as-is, so no transform is passed.
                    AppendTessArrays(part.GetTessTriangles(true), part.GetTessNorms(), null, positions, normals, indices);

                    // Face-by-face tessellation is tried only when the part-level arrays gave
                    // nothing.
                    if (indices.Count == 0)
                    {
                        TessellateBodiesViaFaces(part, options, null, positions, normals, indices, ref skipped);
                    }
                }
            }
            catch (Exception ex)
            {
                // Geometry collected before the exception is kept and still used below.
                metadata["tessError"] = ex.Message;
                progress?.Report(new ExportProgress { Percent = 30, Stage = "Tessellation error", Detail = ex.Message });
            }

            // At least one triangle is needed: three indices and nine position floats.
            if (indices.Count < 3 || positions.Count < 9)
            {
                metadata["error"] = "no tessellation triangles produced from SOLIDWORKS document";
                progress?.Report(new ExportProgress
                {
                    Percent = 35,
                    Stage = "Tessellation empty",
                    Detail = metadata["error"]
                });
                return EmptyScene(docInfo, materials, metadata);
            }

            // Normals are kept only when they have as many floats as positions; otherwise an empty
            // array is stored.
            var geometry = new DriveGeometry
            {
                Positions = positions.ToArray(),
                Normals = normals.Count == positions.Count ? normals.ToArray() : Array.Empty<float>(),
                Triangles = indices.ToArray(),
                AppearanceName = "Default"
            };

            // For example, 36 indices give 12 triangles.
            var triangleCount = geometry.Triangles.Length / 3;
            metadata["componentsTessellated"] = tessComponents.ToString();
            metadata["skipped"] = skipped.ToString();
            progress?.Report(new ExportProgress
            {
                Percent = 35,
                Stage = "Scene IR ready",
                Detail = $"tris={triangleCount}, comps={tessComponents}, skipped={skipped}"
            });

            // Everything collected becomes one prototype "body", referenced by one child node with
            // the "Default" appearance; the per-component structure is not kept.
            return new CadSceneIR
            {
                Document = docInfo,
                Materials = materials,
                Prototypes =
                {
                    new CadMeshPrototype
                    {
                        Id = "body",
                        Geometry = geometry,
                        BBox = Bounds(geometry.Positions)
                    }
                },
                Root = new DriveNode
                {
                    Name = docInfo.Name,
                    Children = new List<DriveNode>
                    {
                        new DriveNode { Name = docInfo.Name, Model = "body", Appearance = "Default" }
                    },
                    UserData = new Dictionary<string, string> { ["source"] = "SOLIDWORKS" }
                },
                TriangleCount = triangleCount,
                Metadata = metadata
            };
        }

        /// <summary>
        /// No prototypes, no child nodes and TriangleCount 0, which TryNativeGltfExport reads as
        /// failure.
        /// </summary>
        private static CadSceneIR EmptyScene(
            CadDocumentInfo docInfo,
            List<DriveMaterial> materials,
            Dictionary<string, string> metadata)
        {
            return new CadSceneIR
            {
                Document = docInfo,
                Materials = materials,
                Prototypes = new List<CadMeshPrototype>(),
                Root = new DriveNode { Name = docInfo.Name, Children = new List<DriveNode>() },
                Metadata = metadata,
                TriangleCount = 0
            };
        }

        /// <summary>
        /// Suppressed components are skipped. Hidden ones (Visible == 0) are skipped only when
        /// IncludeHidden is false. If a state cannot be read, the exception is ignored and that
        /// check does not skip the component.
        /// </summary>
        private static bool IsSkippedComponent(Component2 comp, ExportOptions options)
        {
            try
            {
                if (comp.GetSuppression() == (int)swComponentSuppressionState_e.swComponentSuppressed)
                {
                    return true;
                }
            }
            catch
            {
                /* ignore */
            }

            if (!options.IncludeHidden)
            {
                try
                {
                    if (comp.Visible == 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    /* ignore */
                }
            }

            return false;
        }

        /// <summary>
        /// Tries GetTotalTransform(true) first, then Transform2. Returns null when neither yields
        /// data or ArrayData has fewer than the 13 values TransformPoint reads; callers then leave
        /// vertices untransformed.
        /// </summary>
        private static double[] GetWorldTransform(Component2 comp)
        {
            try
            {
                MathTransform xformObj = null;
                try
                {
                    xformObj = comp.GetTotalTransform(true);
                }
                catch
                {
                    /* ignore */
                }

                if (xformObj == null)
                {
                    try
                    {
                        xformObj = comp.Transform2;
                    }
                    catch
                    {
                        /* ignore */
                    }
                }

                if (xformObj == null)
                {
                    return null;
                }

                if (!(xformObj.ArrayData is double[] xform) || xform.Length < 13)
                {
                    return null;
                }

                return xform;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the component's model through GetModelDoc2, then GetModelDoc, and tessellates it
        /// face by face only when it is a part. For any other model nothing is appended here, so
        /// the caller counts the component as skipped.
        /// </summary>
        private static void TryTessellateComponentBodies(
            Component2 comp,
            ExportOptions options,
            double[] xform,
            List<float> positions,
            List<float> normals,
            List<int> indices,
            ref int skipped)
        {
            try
            {
                var doc = comp.GetModelDoc2() as ModelDoc2 ?? comp.GetModelDoc() as ModelDoc2;
                if (doc is PartDoc partDoc)
                {
                    TessellateBodiesViaFaces(partDoc, options, xform, positions, normals, indices, ref skipped);
                }
            }
            catch
            {
                // A failure here adds one to skipped. The caller adds another when no triangles
                // were appended.
                skipped++;
            }
        }

        private static void TessellateBodiesViaFaces(
            PartDoc part,
            ExportOptions options,
            double[] xform,
            List<float> positions,
            List<float> normals,
            List<int> indices,
            ref int skipped)
        {
            try
            {
                // Only solid bodies are read; the second argument asks for visible bodies only
                // when hidden geometry is excluded.
                var bodies = part.GetBodies2((int)swBodyType_e.swSolidBody, !options.IncludeHidden) as object[];
                if (bodies == null)
                {
                    return;
                }

                foreach (var bObj in bodies)
                {
                    if (!(bObj is Body2 body))
                    {
                        continue;
                    }

                    try
                    {
                        // Faces form a chain walked with GetFirstFace and GetNextFace, and each
                        // face is appended with the same component transform.
                        Face2 face = body.GetFirstFace() as Face2;
                        while (face != null)
                        {
                            AppendTessArrays(
                                face.GetTessTriangles(true),
                                face.GetTessNorms(),
                                xform,
                                positions,
                                normals,
                                indices);
                            face = face.GetNextFace() as Face2;
                        }
                    }
                    catch
                    {
                        // Triangles from faces handled before the exception stay in the lists; the
                        // body is counted as skipped.
                        skipped++;
                    }
                }
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Reads nine floats per triangle (three x,y,z vertices). Leftover floats that do not make
        /// a whole triangle are dropped; for example, 20 floats give 2 triangles. Vertices are
        /// never shared: each one is appended and gets its own consecutive index.
        /// </summary>
        private static void AppendTessArrays(
            object triObj,
            object normObj,
            double[] m,
            List<float> positions,
            List<float> normals,
            List<int> indices)
        {
            var triangles = ToFloatArray(triObj);
            if (triangles == null || triangles.Length < 9)
            {
                return;
            }

            var norms = ToFloatArray(normObj);
            // New indices start at the current vertex count. For example, if positions already
            // holds 30 floats, baseV is 10 and the first new index is 10.
            var baseV = positions.Count / 3;
            var triCount = triangles.Length / 9;

            for (var t = 0; t < triCount; t++)
            {
                for (var vi = 0; vi < 3; vi++)
                {
                    var o = t * 9 + vi * 3;
                    var x = triangles[o];
                    var y = triangles[o + 1];
                    var z = triangles[o + 2];

                    if (m != null)
                    {
                        TransformPoint(m, ref x, ref y, ref z);
                    }

                    positions.Add(x);
                    positions.Add(y);
                    positions.Add(z);

                    // Normals are read at the same offset as positions, one per vertex. (0,0,1) is
                    // used when the normal array is missing or too short for this vertex.
                    var nx = 0f;
                    var ny = 0f;
                    var nz = 1f;
                    if (norms != null && o + 2 < norms.Length)
                    {
                        nx = norms[o];
                        ny = norms[o + 1];
                        nz = norms[o + 2];
                    }

                    if (m != null)
                    {
                        // Normals get only the rotation part, without translation or scale, and
                        // are then renormalised.
                        TransformNormal(m, ref nx, ref ny, ref nz);
                    }

                    normals.Add(nx);
                    normals.Add(ny);
                    normals.Add(nz);
                    indices.Add(baseV + t * 3 + vi);
                }
            }
        }

        /// <summary>
        /// Each output coordinate uses one column of the 3x3 block. For example, identity rotation,
        /// translation (1,2,3) and scale 2 map the point (1,0,0) to (3,2,3).
        /// </summary>
        private static void TransformPoint(double[] m, ref float x, ref float y, ref float z)
        {
            var px = x;
            var py = y;
            var pz = z;
            // MathTransform.ArrayData: поворот 0–8 (оси X, Y, Z по строкам), перенос 9–11, масштаб 12.
            x = (float)((m[0] * px + m[3] * py + m[6] * pz) * m[12] + m[9]);
            y = (float)((m[1] * px + m[4] * py + m[7] * pz) * m[12] + m[10]);
            z = (float)((m[2] * px + m[5] * py + m[8] * pz) * m[12] + m[11]);
        }

        private static void TransformNormal(double[] m, ref float nx, ref float ny, ref float nz)
        {
            var x = nx;
            var y = ny;
            var z = nz;
            nx = (float)(m[0] * x + m[3] * y + m[6] * z);
            ny = (float)(m[1] * x + m[4] * y + m[7] * z);
            nz = (float)(m[2] * x + m[5] * y + m[8] * z);
            var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // A zero-length normal is left as it is rather than divided by zero.
            if (len > 1e-12)
            {
                nx = (float)(nx / len);
                ny = (float)(ny / len);
                nz = (float)(nz / len);
            }
        }

        /// <summary>
        /// A float[] is returned as-is and a double[] is converted. Any other non-empty array is
        /// converted element by element with Convert.ToSingle. Everything else, including an empty
        /// untyped array, gives null.
        /// </summary>
        private static float[] ToFloatArray(object obj)
        {
            if (obj == null)
            {
                return null;
            }

            if (obj is float[] f)
            {
                return f;
            }

            if (obj is double[] d)
            {
                var o = new float[d.Length];
                for (var i = 0; i < d.Length; i++)
                {
                    o[i] = (float)d[i];
                }

                return o;
            }

            if (obj is Array arr && arr.Length > 0)
            {
                var o = new float[arr.Length];
                for (var i = 0; i < arr.Length; i++)
                {
                    o[i] = Convert.ToSingle(arr.GetValue(i));
                }

                return o;
            }

            return null;
        }

        /// <summary>
        /// Returns minX, minY, minZ, maxX, maxY, maxZ. Fewer than three floats give a cube from -1
        /// to 1, and trailing coordinates that do not form a full point are ignored.
        /// </summary>
        private static double[] Bounds(float[] pos)
        {
            if (pos.Length < 3)
            {
                return new[] { -1.0, -1.0, -1.0, 1.0, 1.0, 1.0 };
            }

            double minX = pos[0], minY = pos[1], minZ = pos[2];
            double maxX = minX, maxY = minY, maxZ = minZ;

            for (var i = 0; i + 2 < pos.Length; i += 3)
            {
                var x = pos[i];
                var y = pos[i + 1];
                var z = pos[i + 2];
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
            }

            return new[] { minX, minY, minZ, maxX, maxY, maxZ };
        }
    }
}
