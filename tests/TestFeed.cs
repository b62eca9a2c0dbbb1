/*
 * Builds a Manifest from path and byte pairs, splitting each file into ChunkSize pieces keyed by
 * hash. It signs the serialized manifest with a shared RSA key over SHA-256 and wraps the payload
 * and signature in an Envelope. Core attaches Serve as the fetcher. Serve answers manifest
 * requests with the envelope and chunk requests from Chunks, recording each request in Fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Classless.Tests {
 /// <summary>
 /// A signed patch feed made from the test's own files and key, served through
 /// PatchCore.FetchOverride so that no test reaches a feed host.
 /// </summary>
 public class TestFeed {
  /// <summary>
  /// The key is static, so every feed in a run signs with it, and Core's default public key is its
  /// public half.
  /// </summary>
  public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
  public readonly Dictionary<string, byte[]> Chunks = new Dictionary<string, byte[]>();
  public readonly List<string> Fetched = new List<string>();
  public readonly Manifest Manifest;
  readonly byte[] envelope;

  public TestFeed(string version, params KeyValuePair<string, byte[]>[] files) {
   Manifest = new Manifest { format = 1, version = version, notes = "Test release", files = files.Select(f => new Entry {
    path = f.Key, hash = PatchCore.Hash(f.Value), size = f.Value.Length, chunks = Split(f.Value) }).ToArray() };
   byte[] payload = Encoding.UTF8.GetBytes(PatchCore.Json().Serialize(Manifest));
   string signature = Convert.ToBase64String(Key.SignData(payload, CryptoConfig.MapNameToOID("SHA256")));
   envelope = Encoding.UTF8.GetBytes(PatchCore.Json().Serialize(new Envelope { payload = Convert.ToBase64String(payload), signature = signature }));
  }

  public static KeyValuePair<string, byte[]> FeedFile(string path, byte[] bytes) { return new KeyValuePair<string, byte[]>(path, bytes); }

  /// <summary>
  /// ChunkSize + 10 bytes gives chunks of ChunkSize and 10. Identical pieces share one dictionary
  /// entry.
  /// </summary>
  Chunk[] Split(byte[] bytes) {
   var chunks = new List<Chunk>();
   for (int off = 0; off < bytes.Length; off += PatchCore.ChunkSize) {
    byte[] part = bytes.Skip(off).Take(PatchCore.ChunkSize).ToArray();
    Chunks[PatchCore.Hash(part)] = part;
    chunks.Add(new Chunk { hash = PatchCore.Hash(part), size = part.Length });
   }
   return chunks.ToArray();
  }

  byte[] Serve(string relative) {
   Fetched.Add(relative);
   // Any request not starting with "latest.json?" is read as chunks/ plus a hash; an unknown hash
   // throws KeyNotFoundException. Tests can overwrite entries in Chunks to serve wrong bytes.
   return relative.StartsWith("latest.json?", StringComparison.Ordinal) ? envelope : Chunks[relative.Substring("chunks/".Length)];
  }

  public PatchCore Core(string root, string publicKey = null) {
   return new PatchCore(root, "https://feed.invalid/", publicKey ?? Key.ToXmlString(false)) { FetchOverride = Serve };
  }
 }
}
