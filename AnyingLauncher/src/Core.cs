/*
 * Resolves launcher file locations from the executable's directory and writes JSON through a
 * temporary file that replaces the target. It also confines update paths to a fixed set of
 * top-level entries under that directory and hashes files with SHA-256. ManifestTrust.Verify first
 * checks the outer envelope's algorithm and key id, then verifies the RSA signature over the
 * base64-decoded payload bytes. Only after that does it deserialize those bytes and pass the
 * result to UpdateEngine.ValidateManifest. Sha256 returns lowercase hex, which HashEquals compares
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace AnyingLauncher {
 internal static class Paths {
  /// <summary>
  /// The trailing separator is trimmed so that SafeRelative's Base plus separator prefix contains
  /// exactly one separator; for example, "C:\Game\" becomes "C:\Game".
  /// </summary>
  internal static readonly string Base=AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
  internal static readonly string Config=Path.Combine(Base,"launch-config.json");
  internal static readonly string State=Path.Combine(Base,"version.json");
  internal static readonly string CachedManifest=Path.Combine(Base,".anying-update","latest.cached.json");
  internal static readonly string Work=Path.Combine(Base,".anying-update");
  internal static readonly string ActiveTransaction=Path.Combine(Work,"active-transaction.json");
  /// <summary>
  /// The first segment of every update path must appear here, compared case-insensitively.
  /// SafeRelative also allows a path of only one segment for just two of these entries.
  /// </summary>
  internal static readonly HashSet<string> AllowedRoots=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"client.zip","data","image","pak","servers","jre","launch-config.json"};
  /// <summary>
  /// These names are matched against the last path segment, so they are refused inside every
  /// allowed root, at any depth.
  /// </summary>
  internal static readonly HashSet<string> BlockedNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"version.json","暗影启动器.exe","暗影更新助手.exe"};
 }
 internal static class JsonStore {
  private static readonly JavaScriptSerializer Serializer=new JavaScriptSerializer{MaxJsonLength=64*1024*1024};
  internal static T Read<T>(string path){return Serializer.Deserialize<T>(File.ReadAllText(path,Encoding.UTF8));}
  internal static T Parse<T>(string value){return Serializer.Deserialize<T>(value);}
  internal static string Stringify(object value){return Serializer.Serialize(value);}
  /// <summary>
  /// Content goes to path.tmp first. If the target already exists, File.Replace swaps the temp file
  /// in and keeps the previous content as path.bak; otherwise the temp file is simply moved into
  /// place.
  /// </summary>
  internal static void WriteTextAtomic(string path,string value){
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   string temp=path+".tmp";File.WriteAllText(temp,value,new UTF8Encoding(false));
   if(File.Exists(path)){File.Replace(temp,path,path+".bak",true);}else{File.Move(temp,path);}
  }
  internal static void WriteAtomic(string path,object value){
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   string temp=path+".tmp";File.WriteAllText(temp,Stringify(value),new UTF8Encoding(false));
   if(File.Exists(path)){File.Replace(temp,path,path+".bak",true);}else{File.Move(temp,path);}
  }
 }
 internal static class Security {
  /// <summary>
  /// The path is normalized and checked segment by segment, then its resolved location is checked
  /// as well. For example, "data\\a/b.txt" splits into data, a, b.txt and returns "data/a/b.txt".
  /// "data" alone fails the single-segment rule, and "../x" fails on "..".
  /// </summary>
  internal static string SafeRelative(string raw){
   if(string.IsNullOrWhiteSpace(raw))throw new InvalidDataException("更新包包含空路径。");
   string normalized=raw.Replace('/',Path.DirectorySeparatorChar).Replace('\\',Path.DirectorySeparatorChar);
   if(Path.IsPathRooted(normalized)||normalized.IndexOf(':')>=0||normalized.IndexOf('\0')>=0)throw new InvalidDataException("更新包包含绝对路径："+raw);
   string[] parts=normalized.Split(Path.DirectorySeparatorChar);
   // An empty segment comes from a doubled, leading or trailing separator, so those inputs are
   // rejected together with "." and "..".
   foreach(string part in parts){if(part.Length==0||part=="."||part==".."){throw new InvalidDataException("更新包包含越界路径："+raw);}}
   if(!Paths.AllowedRoots.Contains(parts[0])||Paths.BlockedNames.Contains(parts[parts.Length-1]))throw new InvalidDataException("更新包试图修改非游戏文件："+raw);
   if(parts.Length==1&&parts[0]!="client.zip"&&parts[0]!="launch-config.json")throw new InvalidDataException("更新包目录路径无效："+raw);
   string full=Path.GetFullPath(Path.Combine(Paths.Base,normalized));
   // As a final check, the fully resolved path must lie strictly under Base. The base directory
   // itself does not pass, because the prefix includes the separator.
   if(!full.StartsWith(Paths.Base+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("更新路径越界："+raw);
   // Segments are rejoined with forward slashes, whatever separators the input used.
   return string.Join("/",parts);
  }
  /// <summary>
  /// The digest is returned as lowercase hex with dashes removed: 64 characters for a 32-byte hash.
  /// </summary>
  internal static string Sha256(string path){using(FileStream stream=File.OpenRead(path)){using(SHA256 sha=SHA256.Create()){return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}}}
  /// <summary>
  /// Compares two hex digests case-insensitively, with null treated as empty.
  /// </summary>
  internal static bool HashEquals(string left,string right){return string.Equals(left??"",right??"",StringComparison.OrdinalIgnoreCase);}
 }
 internal static class ManifestTrust {
  internal static ReleaseManifest Verify(string json){
   JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=64*1024*1024};
   ReleaseManifest envelope=serializer.Deserialize<ReleaseManifest>(json);
   // The algorithm and key id must match exactly before any base64 decoding or signature work is
   // done.
   if(envelope==null||string.IsNullOrWhiteSpace(envelope.signedPayload)||envelope.signature==null||envelope.signature.algorithm!="RSA-SHA256"||envelope.signature.keyId!="anying-update-2026-01"){throw new InvalidDataException("版本清单缺少受信任的数字签名。");}
   byte[] payloadBytes,signature;
   try{payloadBytes=Convert.FromBase64String(envelope.signedPayload);signature=Convert.FromBase64String(envelope.signature.value);}catch(FormatException ex){throw new InvalidDataException("版本清单签名编码无效。",ex);}
   RSAParameters parameters=new RSAParameters{Modulus=Convert.FromBase64String("r8wD4z+a+lkNQjEnY7HXePJBcEP5RtF7tTQsDUBOCqazFwcifO4M2duVoNRv4EkRPa1JAHkW2bp4+lEsyVefKTS9spRcpCvmHw47gU7FZCXpztZQ+M1Ox0rX06NuIp93HGyoS8UCz/pjVEOfysNue7EjpAvmca0MfQ8yGWKPJckV4v3WHPSVV2fMEjprP56E0kePVnaBGKfHcUeW7fEGp5NBhoTbaJkWzpqaniw0G1KoVdwh/OWyiyIOAVutPlB4cYlxhKsd7nq/B2Obi1g7KJDBg9a1gNgJK60TbQ1BT+tTqXaqltQXRlBGWvbWGgblm0naAdIQMTUC0ExR0V4aZV/chP5kb4obWBwaVG6VlkTOdOF9xQL7iqPxl3CrVMzUR0icaEXzbMdzWZ1VhwvCDIppfl3pzrePKWL+kiyipii1pM1g6sHEKgBB6D9XLAg8/gDJAVWaCgfls7Pr40vqSvhlo+TdRVRCQ3+DQMXlbmnOzyG6h/3wb9Hed2gBMGVR"),Exponent=Convert.FromBase64String("AQAB")};
   // The signature is checked against the raw decoded payload bytes before they are parsed, so any
   // change to those bytes fails verification.
   bool valid;using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(new CspParameters(24))){rsa.ImportParameters(parameters);valid=rsa.VerifyData(payloadBytes,CryptoConfig.MapNameToOID("SHA256"),signature);}
   if(!valid)throw new InvalidDataException("版本清单数字签名验证失败，已停止更新和启动。");
   // A leading U+FEFF byte-order mark is removed before the payload is deserialized.
   string payloadJson=Encoding.UTF8.GetString(payloadBytes);if(payloadJson.Length>0&&payloadJson[0]=='\ufeff')payloadJson=payloadJson.Substring(1);
   // Only the payload is returned. Fields of the outer envelope other than signedPayload and
   // signature are not used.
   ReleaseManifest manifest=serializer.Deserialize<ReleaseManifest>(payloadJson);UpdateEngine.ValidateManifest(manifest);return manifest;
  }
 }
}
