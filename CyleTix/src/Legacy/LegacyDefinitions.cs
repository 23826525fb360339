/*
 * Loads signed definition files and answers per-file scan verdicts from them. Load reads a core
 * and a malware file through ReadEvvinex, which checks the header, the payload hash and an ECDSA
 * signature. LoadCore fills two hash sets, and LoadMalware keeps the malware payload as sorted
 * fixed-width records with their offsets. Scan then checks a file in this order: the EICAR test
 * file, then the revoked and allow lists, then SHA-256 records, and last MD5 records, using binary
 * search over the kept bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CyleTix.Legacy {
    /// <summary>
    /// Holds one generation of definitions built from a matching core.evvinex and malware.evvinex pair, and
    /// answers per-file scan verdicts from them.
    /// </summary>
    public sealed class LegacyDefinitions {
        /// <summary>
        /// Holds one verified file. Payload is everything after the JSON header, and RecordCount is
        /// the header's recordCount, which LoadMalware checks against the payload size.
        /// </summary>
        public sealed record EvvinexContent(string Version,string Category,string Format,int RecordCount,DateTimeOffset Created,DateTimeOffset ValidUntilForDisplay,byte[] Payload);
        /// <summary>
        /// Expected SHA-256 of the embedded public key's bytes, compared as hex ignoring case.
        /// </summary>
        const string ProductionFingerprint="940ad6a16ad7ee614e1e61100f2251a5616eb1803be344164c40b56e9ee740b6";
        const string EicarPrefix="X5O!P%@AP[4\\PZX54(P^)7CC)7}$";
        const string EicarSuffix="EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        static readonly HashSet<string> Md5Extensions=new HashSet<string>(StringComparer.OrdinalIgnoreCase){".exe",".dll",".scr",".sys",".msi",".com",".bat",".cmd",".ps1",".vbs",".js",".hta",".jar",".apk",".doc",".docx",".xls",".xlsx",".pdf",".zip",".rar",".7z"};
        /// <summary>
        /// 256 MiB (268,435,456 bytes). Scan throws rather than hashing larger files.
        /// </summary>
        const long MaximumScanBytes=256L*1024L*1024L;
        /// <summary>
        /// ValidUntilForDisplay starts at MaxValue and is only stored. Load does not reject expired
        /// files.
        /// </summary>
        public string Version{get;private set;}=""; public DateTimeOffset Created{get;private set;} public DateTimeOffset ValidUntilForDisplay{get;private set;}=DateTimeOffset.MaxValue;
        /// <summary>
        /// _malware is the raw malware payload. Each offset/count pair marks a run of sorted
        /// records inside it, and the offsets stay 0 for the bin32 format.
        /// </summary>
        byte[] _malware=new byte[0]; int _shaOffset,_shaCount,_md5Offset,_md5Count,_allowOffset,_allowCount;
        readonly HashSet<string> _hashes=new HashSet<string>(StringComparer.OrdinalIgnoreCase),_revoked=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts SHA and MD5 records plus the extra core hashes. Allow-list and custom records are
        /// left out.
        /// </summary>
        public int RecordCount=>_shaCount+_md5Count+_hashes.Count;
        public static string UpdateFolder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"CyleTix","Definitions");
        public static string LastGoodFolder=>Path.Combine(UpdateFolder,"last-good");
        public static string BundledFolder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"CyleTix","engine");
        public int AgeDays(DateTimeOffset now)=>DefinitionAge.Days(Created,now);
        /// <summary>
        /// Tries each folder and keeps the set with the latest Created, so a stale update folder
        /// cannot shadow a newer last-good or bundled copy. A folder without core.evvinex is skipped, a
        /// broken one is remembered and passed over, and the last failure becomes the inner
        /// exception when nothing loads.
        /// </summary>
        public static LegacyDefinitions LoadNewest(){LegacyDefinitions chosen=null; Exception last=null; foreach(string name in new[]{UpdateFolder,LastGoodFolder,BundledFolder}){try{if(!File.Exists(Path.Combine(name,"core.evvinex")))continue;var candidate=Load(name);if(chosen==null||candidate.Created>chosen.Created)chosen=candidate;}catch(Exception ex)when(ex is InvalidDataException||ex is IOException||ex is UnauthorizedAccessException||ex is System.Security.Cryptography.CryptographicException||ex is FormatException||ex is ArgumentException){last=ex;}} return chosen??throw new InvalidDataException("No valid CyleTix definitions were found",last);}
        /// <summary>
        /// Created comes from the core file only, while ValidUntilForDisplay takes the earlier of
        /// the two expiries. Both files must carry the same version string. Any failure throws, so
        /// the caller never gets a half-loaded set.
        /// </summary>
        public static LegacyDefinitions Load(string folder){var result=new LegacyDefinitions();var core=ReadEvvinex(Path.Combine(folder,"core.evvinex"));var malware=ReadEvvinex(Path.Combine(folder,"malware.evvinex"));if(core.Version!=malware.Version)throw new InvalidDataException("Mixed EVVINEX generations");result.Version=core.Version;result.Created=core.Created;result.ValidUntilForDisplay=core.ValidUntilForDisplay<malware.ValidUntilForDisplay?core.ValidUntilForDisplay:malware.ValidUntilForDisplay;result.LoadCore(core.Payload);result.LoadMalware(malware);return result;}
        /// <summary>
        /// The file is laid out as 4 magic bytes, a 4-byte header length in machine byte order, a
        /// UTF-8 JSON header of that length, and then the payload. The length must be between 1 and
        /// 65536 and fit in the file. recordCount must deserialize as a non-negative int.
        /// </summary>
        public static EvvinexContent ReadEvvinex(string path){var raw=File.ReadAllBytes(path); if(raw.Length<9||raw[0]!=0x50||raw[1]!=0x41||raw[2]!=0x56||raw[3]!=0x31)throw new InvalidDataException("Invalid EVVINEX magic"); uint headerLength=BitConverter.ToUInt32(raw,4); if(headerLength==0||headerLength>65536||headerLength>raw.Length-8L)throw new InvalidDataException("Invalid EVVINEX header length"); var header=Json().Deserialize<Dictionary<string,object>>(System.Text.Encoding.UTF8.GetString(raw,8,checked((int)headerLength))); string Text(string name){if(!header.TryGetValue(name,out var v)||!(v is string s))throw new InvalidDataException("Invalid EVVINEX metadata");return s;} int expected; if(!header.TryGetValue("recordCount",out var rv)||!(rv is int) ||(expected=(int)rv)<0)throw new InvalidDataException("Invalid EVVINEX metadata");
 // The payload's SHA-256 must match the header's sha256 before the signature is checked. The
 // signed text is eight header fields, each ending in a newline. A field that holds its own
 // newline raises the count above 8 and is rejected, so field boundaries cannot be shifted.
 string created=Text("createdUtc"),expires=Text("expiresUtc");if(Text("magic")!="EVVINEX1"||!DateTimeOffset.TryParse(created,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var createdAt)||!DateTimeOffset.TryParse(expires,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var expiresAt))throw new InvalidDataException("Unreadable EVVINEX metadata"); var payload=new byte[raw.Length-8-checked((int)headerLength)];Buffer.BlockCopy(raw,8+checked((int)headerLength),payload,0,payload.Length);using(var sha=System.Security.Cryptography.SHA256.Create())if(!string.Equals(Hex(sha.ComputeHash(payload)),Text("sha256"),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("EVVINEX payload hash mismatch"); string canonical=string.Join("\n",Text("magic"),Text("format"),Text("version"),created,expires,Text("category"),expected.ToString(CultureInfo.InvariantCulture),Text("sha256"))+"\n"; if(canonical.Count(c=>c=='\n')!=8||!VerifySignature(System.Text.Encoding.UTF8.GetBytes(canonical),Convert.FromBase64String(Text("signature"))))throw new InvalidDataException("EVVINEX signature rejected"); return new EvvinexContent(Text("version"),Text("category"),Text("format"),expected,createdAt,expiresAt,payload);}
        /// <summary>
        /// The signature must be exactly 64 bytes, the raw r-then-s form that ECDsa.VerifyData
        /// expects. The key's 91-byte P-256 SubjectPublicKeyInfo has X at bytes 27–58 and Y at
        /// 59–90. If the key is missing or its fingerprint differs, the method throws instead of
        /// returning false.
        /// </summary>
        public static bool VerifySignature(byte[] data,byte[] signature){if(signature.Length!=64)return false;using(var pemStream=typeof(LegacyDefinitions).Assembly.GetManifestResourceStream("trusted-public.pem")??throw new InvalidDataException("Definition public key missing"))using(var reader=new StreamReader(pemStream)){byte[] spki=Convert.FromBase64String(string.Concat(reader.ReadToEnd().Split('\n').Select(l=>l.Trim()).Where(l=>l.Length>0&&!l.StartsWith("-"))));using(var sha=System.Security.Cryptography.SHA256.Create())if(spki.Length!=91||!string.Equals(Hex(sha.ComputeHash(spki)),ProductionFingerprint,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Definition public key rejected");using(var ecdsa=System.Security.Cryptography.ECDsa.Create(new System.Security.Cryptography.ECParameters{Curve=System.Security.Cryptography.ECCurve.NamedCurves.nistP256,Q=new System.Security.Cryptography.ECPoint{X=spki.Skip(27).Take(32).ToArray(),Y=spki.Skip(59).Take(32).ToArray()}})){return ecdsa.VerifyData(data,signature,System.Security.Cryptography.HashAlgorithmName.SHA256);}}}
        /// <summary>
        /// The core payload carries its own inner signature over the base64 payload, on top of the
        /// EVVINEX envelope check; revoked hashes and extra SHA-256 hashes are added to sets.
        /// </summary>
        void LoadCore(byte[] envelopeBytes){var envelope=Json().Deserialize<Dictionary<string,object>>(System.Text.Encoding.UTF8.GetString(envelopeBytes));var payload=Convert.FromBase64String((string)envelope["payload"]);if(!VerifySignature(payload,Convert.FromBase64String((string)envelope["signature"])))throw new InvalidDataException("Invalid definitions signature");var obj=Json().Deserialize<Dictionary<string,object>>(System.Text.Encoding.UTF8.GetString(payload));if(obj.TryGetValue("revokedHashes",out var rv))foreach(object item in AsSequence(rv))_revoked.Add((string)item);if(obj.TryGetValue("hashes",out var hv))foreach(object item in AsSequence(hv))_hashes.Add((string)((IDictionary<string,object>)item)["sha256"]);}
        /// <summary>
        /// The bin32 format is just RecordCount SHA-256 values back to back from offset 0. For
        /// example, 10 records need exactly 320 bytes.
        /// </summary>
        void LoadMalware(EvvinexContent content){var raw=content.Payload;_malware=raw;if(content.Format=="cyletix-evvinex-bin32"){if(raw.Length!=content.RecordCount*32L)throw new InvalidDataException("Invalid binary EVVINEX length");_shaCount=content.RecordCount;return;}
 // Any other format must be multi1 with a 20-byte header: magic plus four 4-byte counts.
 if(content.Format!="cyletix-evvinex-multi1"||raw.Length<20||raw[0]!=0x50||raw[1]!=0x4D||raw[2]!=0x53||raw[3]!=0x31)throw new InvalidDataException("Invalid PMS1 header");
        // The counts are SHA, MD5, custom and allow. The sections follow each other with widths
        // 32, 16, 10 and 32, and the custom records are skipped. For example, counts 2/1/0/1 give
        // an MD5 offset of 84, an allow offset of 100 and a required length of 132. RecordCount
        // must equal SHA + MD5 + custom.
        _shaCount=checked((int)BitConverter.ToUInt32(raw,4));_md5Count=checked((int)BitConverter.ToUInt32(raw,8));int customCount=checked((int)BitConverter.ToUInt32(raw,12));_allowCount=checked((int)BitConverter.ToUInt32(raw,16));_shaOffset=20;_md5Offset=checked(_shaOffset+_shaCount*32);_allowOffset=checked(_md5Offset+_md5Count*16+customCount*10);if(checked(_allowOffset+_allowCount*32L)!=raw.Length||_shaCount+_md5Count+customCount!=content.RecordCount)throw new InvalidDataException("PMS1 length/count mismatch");}
        /// <summary>
        /// Null means no detection. Empty files return null at once. A revoked hash or an
        /// allow-list match beats every list below it. MD5 is checked only when MD5 records exist
        /// and the file qualifies, and an MD5 hit is dropped when
        /// WindowsPublisherTrust.IsMicrosoftWindows returns true. Each hash rewinds the stream
        /// first, because the earlier checks move its position.
        /// </summary>
        public string Scan(string path){using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){if(stream.Length==0)return null;if(stream.Length>MaximumScanBytes)throw new IOException("File is larger than the Windows 7 scan limit");if(IsEicar(stream))return "EICAR-Test-File";stream.Position=0;byte[] sha;string shaText;using(var algorithm=System.Security.Cryptography.SHA256.Create())sha=algorithm.ComputeHash(stream);shaText=Hex(sha);if(_revoked.Contains(shaText)||Contains(_allowOffset,_allowCount,32,sha))return null;if(Contains(_shaOffset,_shaCount,32,sha)||_hashes.Contains(shaText))return "CyleTix.EVVINEX.SHA256";if(_md5Count==0||!IsMd5Eligible(stream,path))return null;stream.Position=0;using(var md5=System.Security.Cryptography.MD5.Create()){var digest=md5.ComputeHash(stream);if(!Contains(_md5Offset,_md5Count,16,digest))return null;return WindowsPublisherTrust.IsMicrosoftWindows(path,stream.SafeFileHandle)?null:"CyleTix.EVVINEX.MD5";}}}
        /// <summary>
        /// A file qualifies if it is at least 64 bytes and either starts with the two bytes checked
        /// here or has a listed extension.
        /// </summary>
        static bool IsMd5Eligible(Stream stream,string path){if(stream.Length<64)return false;stream.Position=0;return stream.ReadByte()==0x4D&&stream.ReadByte()==0x5A||Md5Extensions.Contains(Path.GetExtension(path));}
        /// <summary>
        /// Only files of 68–128 bytes are read. The first 68 characters must be exactly the test
        /// string, and anything after it may only be the listed whitespace or padding characters.
        /// </summary>
        static bool IsEicar(Stream stream){if(stream.Length<68||stream.Length>128)return false;stream.Position=0;byte[] raw=new byte[(int)stream.Length];if(stream.Read(raw,0,raw.Length)!=raw.Length)return false;string text=System.Text.Encoding.ASCII.GetString(raw);return text.StartsWith(EicarPrefix+EicarSuffix,StringComparison.Ordinal)&&text.Substring(68).All(c=>c=='\r'||c=='\n'||c=='\t'||c=='\x1A'||c==' ');}
        /// <summary>
        /// This is a binary search with a byte-by-byte unsigned comparison, so each section must be
        /// sorted in ascending byte order. A count of 0 returns false without reading.
        /// </summary>
        bool Contains(int start,int count,int width,byte[] digest){int low=0,high=count-1;while(low<=high){int mid=low+((high-low)/2);int comparison=0;int offset=start+mid*width;for(int i=0;i<width&&comparison==0;i++)comparison=_malware[offset+i].CompareTo(digest[i]);if(comparison==0)return true;if(comparison<0)low=mid+1;else high=mid-1;}return false;}
        /// <summary>
        /// Null gives an empty sequence. A string, a JSON object or anything that is not enumerable
        /// throws, so a malformed field fails the load instead of being iterated by character or
        /// key.
        /// </summary>
        public static IEnumerable<object> AsSequence(object value){if(value==null)return Enumerable.Empty<object>();if(value is string||value is IDictionary<string,object>||!(value is System.Collections.IEnumerable e))throw new InvalidDataException("Expected a JSON array");return e.Cast<object>();}
        public static Dictionary<string,object> ParseJsonObject(string json)=>Json().Deserialize<Dictionary<string,object>>(json);
        /// <summary>
        /// Returns uppercase hex with no separators, so callers compare it ignoring case.
        /// </summary>
        public static string Hex(byte[] bytes)=>BitConverter.ToString(bytes).Replace("-","");
        /// <summary>
        /// Each call builds a new serializer with no length limit and a nesting limit of 16.
        /// </summary>
        static System.Web.Script.Serialization.JavaScriptSerializer Json()=>new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=int.MaxValue,RecursionLimit=16};
    }
}
