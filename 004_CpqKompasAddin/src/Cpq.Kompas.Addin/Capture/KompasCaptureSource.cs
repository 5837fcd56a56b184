/*
 * Turns the open KOMPAS document into a two-level CaptureGraph: one root node for the document and
 * one child per top-level component instance from KompasModel.Components. Instances are counted
 * per normalized file path, or per label when there is no file, and the instance number is kept
 * only on keys that occur more than once. The capture id uses a truncated SHA-1 of the file when
 * it exists on disk. Otherwise it hashes the name plus the current ticks, so a document with no
 * file on disk gets a new id on each capture.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using KompasAPI7;
using Kompas6Constants;
using Cpq.Core.Capture;

namespace Cpq.Kompas.Addin
{
    /// <summary>
    /// Захват: модель КОМПАС → нативный CaptureGraph.
    /// </summary>
    public sealed class KompasCaptureSource : ICaptureSource
    {
        private readonly IKompasDocument _document;

        public KompasCaptureSource(IKompasDocument document)
        {
            _document = document;
        }

        public CaptureGraph CaptureStructure(string projectId)
        {
            var path = KompasHost.PathOf(_document);
            // An empty path gives the name "Document"; otherwise it is the file name without
            // extension.
            var name = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(path) ? "Document" : path);
            // An empty or unsaved path fails File.Exists, leaving hash null for the capture id and
            // the master reference.
            var hash = File.Exists(path) ? HashFile(path) : null;
            // The detected mode only decides the root Kind.
            var mode = KompasParameterCatalog.DetectMode(_document);

            var rootId = "n_root";
            var nodes = new List<CaptureNode>
            {
                new CaptureNode
                {
                    Id = rootId,
                    ParentId = null,
                    Name = name,
                    Kind = mode == CaptureDocMode.Assembly ? "assembly" : "part",
                    FilePath = path,
                    Captured = true,
                    Parameters = new List<CadParameter>()   // детей собираем ниже
                },
            };

            // Counts from 1, giving ids n_part_1, n_part_2, … and the numbered fallback label.
            var partIndex = 0;
            var nameCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in KompasModel.Components(KompasHost.TopPart(_document)))
            {
                partIndex++;
                var fn = KompasModel.SafeFileName(p);
                var disp = KompasModel.ComponentLabel(p, "Компонент_" + partIndex);
                // Instances of one file share a key even when their labels differ; components
                // without a file are keyed by label.
                var key = string.IsNullOrWhiteSpace(fn) ? disp : NormPath(fn);
                // TryGetValue leaves seen at 0 for a new key, so the first instance gets 1 and the
                // second gets 2.
                nameCount.TryGetValue(key, out var seen);
                seen++;
                nameCount[key] = seen;

                bool isAssembly;
                // If reading Detail throws, the component is treated as a part.
                try { isAssembly = !p.Detail; } catch { isAssembly = false; }

                var node = new CaptureNode
                {
                    Id = "n_part_" + partIndex,
                    ParentId = rootId,
                    Name = disp,
                    Kind = string.IsNullOrEmpty(fn) ? "fragment" : (isAssembly ? "assembly" : "part"),
                    FilePath = string.IsNullOrEmpty(fn) ? null : fn,
                    Captured = true,
                    InstanceIndex = seen,
                    Parameters = new List<CadParameter>()
                };
                nodes.Add(node);
            }

            // Номера экземпляров — только для многократных дублей.
            var dupFiles = nameCount.Where(kv => kv.Value > 1).Select(kv => kv.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var n in nodes)
            {
                if (n.ParentId == null) continue;
                // This must build the key the same way as above. FilePath is null when the file
                // name was blank, so it falls back to Name, which holds the same label.
                var key = string.IsNullOrWhiteSpace(n.FilePath) ? n.Name : NormPath(n.FilePath);
                // Example: two bolt.m3d instances keep indices 1 and 2, while a single nut.m3d is
                // reset to null.
                if (!dupFiles.Contains(key)) n.InstanceIndex = null;
            }

            return new CaptureGraph
            {
                CaptureId = "cap_" + (hash ?? ShortHash(name + "|" + DateTime.UtcNow.Ticks)),
                ProjectId = string.IsNullOrWhiteSpace(projectId) ? name : projectId,
                CadSystem = "KOMPAS-3D",
                CapturedAtUtc = DateTimeOffset.UtcNow,
                SourceNote = "kompas-capture",
                Master = new MasterRef
                {
                    Name = name,
                    Path = path,
                    ContentHash = hash,
                    Rev = DateTime.UtcNow.ToString("yyyyMMddHHmmss"),
                },
                Nodes = nodes,
            };
        }

        /// <summary>
        /// Relative paths resolve against the current directory. If GetFullPath throws, for example
        /// on invalid characters, the trimmed raw path is lowercased instead.
        /// </summary>
        private static string NormPath(string path)
        {
            try { return Path.GetFullPath(path.Trim()).ToLowerInvariant(); }
            catch { return path.Trim().ToLowerInvariant(); }
        }

        /// <summary>
        /// Takes the first 8 of the 20 SHA-1 bytes, giving 16 hex characters.
        /// </summary>
        private static string HashFile(string path)
        {
            // Фильтр изменений, не безопасность.
            using var sha = SHA1.Create();
            using var stream = File.OpenRead(path);
            var bytes = sha.ComputeHash(stream);
            var sb = new System.Text.StringBuilder(16);
            for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Takes the first 6 bytes of the SHA-1 of the UTF-8 text, giving 12 hex characters.
        /// </summary>
        private static string ShortHash(string s)
        {
            using var sha = SHA1.Create();
            var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
            var sb = new System.Text.StringBuilder(12);
            for (int i = 0; i < 6; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
