/*
 * Reads an NTFS volume from a DiskContentStream, read-only. The constructor checks the boot sector
 * and loads MFT record 0 so the MFT's own $DATA can locate every other record. Records are fixed
 * up and cached, and their attributes are parsed and merged across extension records. Attribute
 * bodies become NtfsData readers over resident bytes or run lists, with sparse runs and
 * LZNT1-compressed units handled. Paths resolve from root record 5 through $I30 filename indexes,
 * which feed the existence checks, listings, metadata, streams and volume queries.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
namespace MelsaRa.DiskImage.EAL.Lib;
internal sealed class VirtualFileSystem : IDisposable {
 /// <summary>
 /// _records caches fixed-up MFT records by number, and _available caches AvailableSpace once
 /// computed. Records below FirstUserRecord are left out of listings. An attribute's Bytes hold the
 /// whole attribute including its header, so byte 8 is the non-resident flag and offset 16 is the
 /// starting VCN. A DataRun with Lcn -1 is a sparse range that reads as zeros.
 /// </summary>
 private readonly DiskContentStream _source;private readonly Dictionary<long,byte[]> _records=new();private readonly int _sectorSize,_clusterSize,_recordSize;private readonly long _volumeLength;private NtfsData _mft;private bool _disposed;private long? _available;private const long FirstUserRecord=24;private sealed record NtfsAttribute(uint Type,string Name,byte[] Bytes){internal bool Resident=>Bytes[8]==0;internal long StartVcn=>Resident?0:DiskBytes.L64(Bytes,16);}private sealed record DataRun(long Vcn,long Count,long Lcn);private sealed class NtfsData {
  /// <summary>
  /// _cachedUnit and _cachedBytes keep the one most recently decoded compression unit; -1 means
  /// nothing is cached yet.
  /// </summary>
  private readonly VirtualFileSystem _volume;private readonly byte[] _resident;private readonly List<DataRun> _runs=new();private readonly long _initialized;private readonly int _compression;private long _cachedUnit=-1;private byte[] _cachedBytes;
  internal long Length {get;}
  /// <summary>
  /// Resident data is fully initialized, so its initialized length equals its length.
  /// </summary>
  internal NtfsData(VirtualFileSystem volume,byte[] resident){_volume=volume;_resident=resident;Length=_initialized=resident.Length;}
  internal NtfsData(VirtualFileSystem volume,List<DataRun> runs,long length,long initialized,int compression){_volume=volume;_runs=runs;Length=length;_initialized=initialized;_compression=compression;}
  /// <summary>
  /// Binary search that relies on _runs being sorted by Vcn and contiguous, as Data builds them.
  /// With runs (0,4) and (4,10), VCN 7 fails the first and lands in the second; a VCN past the last
  /// run throws.
  /// </summary>
  private DataRun Run(long vcn){int low=0,high=_runs.Count-1;while(low<=high){int mid=low+(high-low)/2;var r=_runs[mid];if(vcn<r.Vcn)high=mid-1;else if(vcn>=r.Vcn+r.Count)low=mid+1;else return r;}throw new InvalidDataException("NTFS data references a missing run.");}
  internal int Read(long position,Span<byte> buffer){
   ObjectDisposedException.ThrowIf(_volume._disposed,_volume);
   if(position<0)throw new ArgumentOutOfRangeException(nameof(position));
   // Clips the request to Length, for example Length 100, position 90 and a 20-byte buffer give
   // total 10; at or past Length total is 0.
   int total=position>=Length?0:(int)Math.Min(buffer.Length,Length-position);buffer=buffer[..total];
   // Math.Min keeps the slice start valid when position is past Length and total is 0.
   if(_resident is not null){_resident.AsSpan((int)Math.Min(position,Length),total).CopyTo(buffer);return total;}
   while(!buffer.IsEmpty){
    // Bytes between the initialized length and Length are not stored and read as zeros, so the
    // rest of the buffer is cleared in one step.
    if(position>=_initialized){buffer.Clear();break;}
    int chunk=(int)Math.Min(buffer.Length,_initialized-position);
    if(_compression!=0){
     // A compression unit spans _compression clusters. With 4096-byte clusters a unit is 65536
     // bytes, so position 70000 is unit 1 at offset 4464, and the chunk stops at the unit's end.
     int unitSize=checked(_compression*_volume._clusterSize);
     long unit=position/unitSize;int offset=(int)(position%unitSize);chunk=Math.Min(chunk,unitSize-offset);
     CompressionUnit(unit,unitSize).AsSpan(offset,chunk).CopyTo(buffer);
    }else{
     long cluster=position/_volume._clusterSize;int inside=(int)(position%_volume._clusterSize);
     // The chunk is also cut at the end of the run holding this cluster, so each pass touches one
     // contiguous disk range.
     var run=Run(cluster);chunk=(int)Math.Min(chunk,checked((run.Vcn+run.Count-cluster)*_volume._clusterSize-inside));
     if(run.Lcn==-1)buffer[..chunk].Clear();
     else DiskBytes.ReadExactly(_volume._source,checked((run.Lcn+cluster-run.Vcn)*_volume._clusterSize+inside),buffer[..chunk]);
    }
    position+=chunk;buffer=buffer[chunk..];
   }return total;
  }
  /// <summary>
  /// Gathers the allocated clusters of one unit in order. If no cluster is sparse, the unit is
  /// stored as it is. If some trailing clusters are sparse, the allocated prefix is LZNT1 data. If
  /// all are sparse, the unit is zeros.
  /// </summary>
  private byte[] CompressionUnit(long unit,int size){
   if(_cachedUnit==unit)return _cachedBytes;
   var compressed=new byte[size];var plain=new byte[size];int count=0;bool hole=false;
   for(int i=0;i<_compression;i++){
    // Clusters past the data length are not read, so a short last unit is neither a hole nor data.
    long cluster=unit*_compression+i;if(cluster*_volume._clusterSize>=Length)break;
    var run=Run(cluster);
    if(run.Lcn==-1)hole=true;
    else{
     // A compressed unit stores its data first and its sparse padding after, so an allocated
     // cluster after a hole cannot be decoded.
     if(hole)throw new InvalidDataException("Allocated clusters follow a hole inside an NTFS compression unit.");
     DiskBytes.ReadExactly(_volume._source,checked((run.Lcn+cluster-run.Vcn)*_volume._clusterSize),compressed.AsSpan(count,_volume._clusterSize));count+=_volume._clusterSize;
    }
   }
   if(!hole)compressed.CopyTo(plain,0);else if(count!=0)DecompressLznt1(compressed.AsSpan(0,count),plain);
   _cachedUnit=unit;_cachedBytes=plain;return plain;
  }
  /// <summary>
  /// Reads the whole body into one array. The limit rejects oversized metadata before allocating.
  /// </summary>
  internal byte[] All(int limit){if(Length>limit)throw new InvalidDataException("NTFS metadata exceeds the supported size limit.");var all=new byte[checked((int)Length)];ReadExactly(this,0,all);return all;}
 }
 internal VirtualFileSystem(DiskContentStream source){
  _source=source;
  try{
   // Only the first 512 bytes are read; the checked fields all lie within them.
   Span<byte> boot=stackalloc byte[512];DiskBytes.ReadExactly(source,0,boot);
   if(!boot[3..11].SequenceEqual("NTFS    "u8))throw new InvalidDataException("The volume does not contain NTFS.");
   // Bytes per sector sit at offset 11 and sectors per cluster at offset 13. The next check
   // requires a listed sector size and a non-zero power-of-two cluster count.
   _sectorSize=DiskBytes.U16(boot,11);int sectorsPerCluster=boot[13];
   if(_sectorSize is not (512 or 1024 or 2048 or 4096) || sectorsPerCluster==0 || (sectorsPerCluster&(sectorsPerCluster-1))!=0)throw new InvalidDataException("Invalid NTFS cluster geometry.");
   _clusterSize=checked(_sectorSize*sectorsPerCluster);
   // The signed byte at offset 64 gives the record size. A negative value n means 2^-n bytes, for
   // example -10 gives 1024, while a positive value counts clusters.
   var clusters=(sbyte)boot[64];
   if(clusters is < -16 or 0 or > 16)throw new InvalidDataException("Invalid NTFS MFT record size.");
   _recordSize=clusters<0?1<<-clusters:checked(clusters*_clusterSize);
   if(_recordSize<_sectorSize || _recordSize>65536 || _recordSize%_sectorSize!=0)throw new InvalidDataException("Unsupported NTFS MFT record size.");
   // Total sectors at offset 40 times sector size must fit within the containing stream.
   _volumeLength=checked(DiskBytes.L64(boot,40)*_sectorSize);
   if(_volumeLength<=0 || _volumeLength>source.Length)throw new InvalidDataException("NTFS capacity exceeds its containing volume.");
   // Bootstrap step: record 0 is read at the MFT cluster from offset 48 and cached before _mft
   // exists, and its unnamed $DATA read from that record alone is enough for Record to read
   // further records.
   long mftOffset=checked(DiskBytes.L64(boot,48)*_clusterSize);var record=new byte[_recordSize];DiskBytes.ReadExactly(source,mftOffset,record);Fixup(record,"FILE"u8);_records[0]=record;_mft=Data(ParseAttributes(record).Where(a=>a.Type==0x80 && a.Name==""));
   // Rebuilds the MFT data through Attributes, which can follow an attribute list into extension
   // records that only the bootstrap _mft can reach.
   _mft=Data(Attributes(0).Where(a=>a.Type==0x80 && a.Name==""));
  }catch{source.Dispose();throw;}
 }
 /// <summary>
 /// The volume name attribute (0x60) of record 3 is decoded as UTF-16; a volume without one yields
 /// an empty string.
 /// </summary>
 internal string VolumeLabel=>Attributes(3).FirstOrDefault(a=>a.Type==0x60) is {} label ? Encoding.Unicode.GetString(Data([label]).All(65536)) : "";
 internal long AvailableSpace{get{
  if(_available is long cached)return cached;
  // Each bit in record 6's unnamed $DATA marks one allocated cluster, so the clusters needing
  // count take (clusters+7)/8 bytes.
  var bitmap=NamedData(6,0x80,"");long clusters=_volumeLength/_clusterSize;long bytesWanted=(clusters+7)/8;
  if(bytesWanted>bitmap.Length)throw new InvalidDataException("The NTFS allocation bitmap is truncated.");
  // Bits past the last real cluster are masked off. With 10 clusters, 2 bytes are read and the
  // second is ANDed with 3. Free space is then (clusters - allocated) × cluster size.
  var buffer=new byte[65536];long allocated=0;for(long position=0;position<bytesWanted;){int chunk=(int)Math.Min(buffer.Length,bytesWanted-position);ReadExactly(bitmap,position,buffer.AsSpan(0,chunk));for(int i=0;i<chunk;i++){int value=buffer[i];if(position+i==bytesWanted-1 && clusters%8!=0)value&=(1<<(int)(clusters%8))-1;allocated+=BitOperations.PopCount((uint)value);}position+=chunk;}_available=checked((clusters-allocated)*_clusterSize);return _available.Value;}}
 /// <summary>
 /// Undoes the update sequence protection: the last two bytes of each 512-byte stride must match
 /// the check value and are replaced by the saved bytes from the array. A 1024-byte record needs
 /// usaCount 3, the check value plus two strides.
 /// </summary>
 private void Fixup(byte[] record,ReadOnlySpan<byte> signature){
  if(!record.AsSpan(0,4).SequenceEqual(signature))throw new InvalidDataException("Invalid NTFS record signature.");
  int usaOffset=DiskBytes.U16(record,4),usaCount=DiskBytes.U16(record,6);
  if(usaCount!=record.Length/512+1 || usaOffset<8 || usaOffset>record.Length-usaCount*2)throw new InvalidDataException("Invalid NTFS update sequence array.");
  ushort check=DiskBytes.U16(record,usaOffset);
  for(int sector=1;sector<usaCount;sector++){int tail=sector*512-2;if(DiskBytes.U16(record,tail)!=check)throw new InvalidDataException("An NTFS record failed its sector integrity check.");record[tail]=record[usaOffset+sector*2];record[tail+1]=record[usaOffset+sector*2+1];}
 }
 private byte[] Record(long id){
  ObjectDisposedException.ThrowIf(_disposed,this);
  if(_records.TryGetValue(id,out var cached))return cached;
  // Valid ids run from 0 to the number of whole records in the MFT's $DATA minus one.
  if(id<0 || id>_mft.Length/_recordSize-1)throw new InvalidDataException("MFT reference is outside the MFT.");
  var record=new byte[_recordSize];ReadExactly(_mft,checked(id*_recordSize),record);Fixup(record,"FILE"u8);
  // Flag bit 0 at offset 22 marks the record as in use; free records surface as
  // FileNotFoundException, which Exists turns into false.
  if((DiskBytes.U16(record,22)&1)==0)throw new FileNotFoundException("The referenced MFT record is not in use.");
  if(_records.Count >= 512){var root=_records[0];_records.Clear();_records[0]=root;}//The MFT's own record stays resident; bounds memory during traversal
  _records[id]=record;return record;
 }
 private static List<NtfsAttribute> ParseAttributes(byte[] record){
  // Offset 20 gives the first attribute and offset 24 the used size of the record.
  int firstAttribute=DiskBytes.U16(record,20),usedLength=checked((int)DiskBytes.U32(record,24));
  if(usedLength>record.Length || firstAttribute<42 || firstAttribute>usedLength-4)throw new InvalidDataException("Invalid NTFS attribute bounds.");
  var value=new List<NtfsAttribute>();
  for(int attribute=firstAttribute;attribute<=usedLength-4;){
   // Type 0xFFFFFFFF ends the list; reaching usedLength without it throws below.
   uint type=DiskBytes.U32(record,attribute);if(type==0xFFFFFFFF)return value;
   if(attribute>usedLength-16)throw new InvalidDataException("Truncated NTFS attribute header.");
   int length=checked((int)DiskBytes.U32(record,attribute+4));
   int minimum=record[attribute+8]==0 ? 24 : 64;//Resident and non-resident attribute headers differ
   if(length<minimum || length%8!=0 || attribute>usedLength-length)throw new InvalidDataException("Invalid NTFS attribute length.");
   // The name length byte counts UTF-16 characters, hence the doubling.
   int nameLength=record[attribute+9]*2,nameOffset=DiskBytes.U16(record,attribute+10);
   if(nameLength!=0 && (nameOffset<16 || nameOffset>length-nameLength))throw new InvalidDataException("Invalid NTFS attribute name.");
   string name=nameLength==0?"":Encoding.Unicode.GetString(record,attribute+nameOffset,nameLength);var slice=record.AsSpan(attribute,length).ToArray();value.Add(new NtfsAttribute(type,name,slice));attribute+=length;
  }throw new InvalidDataException("NTFS attributes have no end marker.");
 }
 /// <summary>
 /// When the base record has attribute lists (0x20), every record they name is loaded once and its
 /// attributes are appended. Extents of one attribute can then come from several records, and Data
 /// sorts them.
 /// </summary>
 private List<NtfsAttribute> Attributes(long id){
  var value=ParseAttributes(Record(id));
  var lists=value.Where(a=>a.Type==0x20).ToArray();
  if(lists.Length==0)return value;
  var list=Data(lists).All(16*1024*1024);
  var loaded=new HashSet<long>{id};
  for(int offset=0;offset<list.Length;){
   if(offset>list.Length-26)throw new InvalidDataException("Truncated NTFS attribute list entry.");
   int length=DiskBytes.U16(list,offset+4);if(length<26||offset>list.Length-length)throw new InvalidDataException("Invalid NTFS attribute list length.");
   // Only the low 48 bits of a file reference are the record number; the high 16 bits are the
   // sequence number and are dropped.
   long reference=(long)(DiskBytes.U64(list,offset+16) & 0xFFFF_FFFF_FFFFul);
   // The HashSet keeps each extension record from being parsed twice. Each extension must name
   // this id as its base at offset 32.
   if(loaded.Add(reference)){if(loaded.Count>65536)throw new InvalidDataException("Excessive NTFS attribute extensions.");var extension=Record(reference);if((long)(DiskBytes.U64(extension,32) & 0xFFFF_FFFF_FFFFul)!=id)throw new InvalidDataException("Invalid NTFS extension base reference.");value.AddRange(ParseAttributes(extension));}
   offset+=length;
  }return value;
 }
 private NtfsData NamedData(long record,uint type,string name)=>Data(Attributes(record).Where(a=>a.Type==type && a.Name==name));
 /// <summary>
 /// Extents are ordered by starting VCN. No matching attribute yields empty data of length 0, which
 /// callers such as AvailableSpace and GetFileInfo then reject by length.
 /// </summary>
 private NtfsData Data(IEnumerable<NtfsAttribute> attributes){
  var ordered=attributes.OrderBy(a=>a.StartVcn).ToArray();if(ordered.Length==0)return new NtfsData(this,[]);
  var first=ordered[0];var bytes=first.Bytes;
  // A resident attribute's value length is at offset 16 and its value offset at 20, and it must be
  // the only extent.
  if(first.Resident){int valueLength=checked((int)DiskBytes.U32(bytes,16));int offset=DiskBytes.U16(bytes,20);if(ordered.Length!=1 || offset<24 || offset>bytes.Length-valueLength)throw new InvalidDataException("Invalid resident NTFS attribute.");return new NtfsData(this,bytes.AsSpan(offset,valueLength).ToArray());}
  if(first.StartVcn!=0)throw new InvalidDataException("NTFS data is missing its first extent.");
  // Flag 0x4000 marks encrypted data and flag 1 compressed data.
  ushort flags=DiskBytes.U16(bytes,12);if((flags&0x4000)!=0)throw new IOException("Encrypted NTFS file data cannot be read without its encryption keys.");
  //LZNT1 uses a 16-cluster unit; other unit sizes are rejected
  int compressionUnit=DiskBytes.U16(bytes,34);if((flags&1)!=0 && compressionUnit!=0 && compressionUnit!=4)throw new InvalidDataException("Unsupported NTFS compression unit.");
  var runs=new List<DataRun>();
  //Each extent has its own run list; sparse clusters are preserved as -1 LCN.
  long expectedVcn=0;
  // Each extent must begin exactly where the previous one ended, so the runs stay sorted and
  // gap-free for the binary search in Run.
  foreach(var extent in ordered){
   if(extent.Resident || extent.StartVcn!=expectedVcn)throw new InvalidDataException("NTFS data extents overlap or contain a gap.");
   // Offset 32 gives the start of the mapping pairs inside this extent.
   var data=extent.Bytes;int offset=DiskBytes.U16(data,32);if(offset<64 || offset>=data.Length)throw new InvalidDataException("Invalid NTFS data-run offset.");
   long lcn=0,vcn=extent.StartVcn;
   while(offset<data.Length && data[offset]!=0){
   // The low nibble counts length bytes and the high nibble counts offset bytes; header 0x21 means
   // one length byte then two offset bytes.
   byte header=data[offset++];int lengthBytes=header&15,offsetBytes=header>>4;
   if(lengthBytes<1 || lengthBytes>8 || offsetBytes>8 || offset>data.Length-lengthBytes-offsetBytes)throw new InvalidDataException("Invalid NTFS data run.");
   ulong count=0;for(int i=0;i<lengthBytes;i++)count |= (ulong)data[offset++]<<(8*i);
   if(count==0 || count>long.MaxValue)throw new InvalidDataException("Invalid NTFS run length.");
   // The offset is little-endian and signed, so a set top bit starts the value as -1. Bytes F0 FF
   // give delta -16, moving 16 clusters back from the previous LCN.
   long delta=offsetBytes!=0 && (data[offset+offsetBytes-1]&0x80)!=0 ? -1 : 0;
   for(int i=offsetBytes-1;i>=0;i--)delta=(delta<<8)|data[offset+i];offset+=offsetBytes;
   if(offsetBytes!=0)lcn=checked(lcn+delta);//Sign-extended relative cluster offsets may move backwards
   long clusters=(long)count;
   // Allocated runs must fit within the source stream.
   if(lcn<0 || (offsetBytes!=0 && lcn>_source.Length/_clusterSize-clusters))throw new InvalidDataException("NTFS data run lies outside the volume.");
   runs.Add(new DataRun(vcn,clusters,offsetBytes==0?-1:lcn));vcn=checked(vcn+clusters);
   }if(vcn!=checked(DiskBytes.L64(data,24)+1))throw new InvalidDataException("NTFS run list does not cover its declared VCN range.");
   expectedVcn=vcn;
  }
  // Offset 48 is the data size and offset 56 the initialized size; neither may exceed the clusters
  // the runs cover.
  long length=DiskBytes.L64(bytes,48),initialized=DiskBytes.L64(bytes,56);
  if(initialized>length || length>checked(expectedVcn*_clusterSize))throw new InvalidDataException("Invalid NTFS data length.");
  return new NtfsData(this,runs,length,initialized,(flags&1)!=0?16:0);
 }
 /// <summary>
 /// Decodes chunks with a two-byte header: the low 12 bits hold size minus one, bits 12–14 must be
 /// 3, and bit 15 marks compression. Each chunk yields up to 4096 bytes, and a zero header ends the
 /// stream.
 /// </summary>
 private static void DecompressLznt1(ReadOnlySpan<byte> input,Span<byte> output){
  int source=0,destination=0;
  while(source<input.Length && destination<output.Length){
   if(source>input.Length-2)throw new InvalidDataException("Truncated LZNT1 header.");
   ushort header=DiskBytes.U16(input,source);source+=2;if(header==0)break;
   int size=(header&0xFFF)+1;int next=source+size;int chunkStart=destination;
   if((header&0x7000)!=0x3000 || next>input.Length)throw new InvalidDataException("Invalid LZNT1 chunk.");
   if((header&0x8000)==0){//Uncompressed chunk
    if(destination>output.Length-size || size>4096)throw new InvalidDataException("Oversized LZNT1 literal chunk.");
    input.Slice(source,size).CopyTo(output[destination..]);destination+=size;source=next;continue;
   }
   // Each tag byte gives eight items, low bit first: a 0 bit is a literal byte and a 1 bit is a
   // two-byte back reference.
   while(source<next){byte tags=input[source++];for(int bit=0;bit<8 && source<next;bit++){
    if((tags&(1<<bit))==0){//Literal byte
     if(destination>=output.Length || destination-chunkStart>=4096)throw new InvalidDataException("LZNT1 chunk overflow.");
     output[destination++]=input[source++];continue;
    }
    if(source>next-2)throw new InvalidDataException("Truncated LZNT1 phrase.");
    ushort phrase=DiskBytes.U16(input,source);source+=2;
    int displacementBits=12;int lengthMask=0xFFF;
    // The split between distance and length widens as the chunk grows. At 100 bytes into a chunk,
    // produced goes 99, 49, 24, 12 in three halvings, giving shift 9 and mask 0x1FF.
    for(int produced=destination-chunkStart-1;produced>=16;produced>>=1){displacementBits--;lengthMask>>=1;}
    int length=(phrase&lengthMask)+3;int distance=(phrase>>displacementBits)+1;
    if(distance>destination-chunkStart || length>Math.Min(4096-(destination-chunkStart),output.Length-destination))throw new InvalidDataException($"Invalid LZNT1 back reference at output {destination}/{output.Length}, chunk position {destination-chunkStart}: distance {distance}, length {length}.");
    for(int i=0;i<length;i++){output[destination]=output[destination-distance];destination++;}//Byte-by-byte copy intentionally permits overlapping back references
   }}
  }
 }
 /// <summary>
 /// Repeats Read until the span is full; a zero-byte read means the data ended early.
 /// </summary>
 private static void ReadExactly(NtfsData data,long position,Span<byte> buffer){while(!buffer.IsEmpty){int read=data.Read(position,buffer);if(read==0)throw new EndOfStreamException();position+=read;buffer=buffer[read..];}}
 /// <summary>
 /// Listings omit the reserved low records and entries flagged hidden or system.
 /// </summary>
 private static bool IsListed(IndexEntry entry)=>entry.Reference>=FirstUserRecord && (entry.Attributes&(FileAttributes.Hidden|FileAttributes.System))==0;
 /// <summary>
 /// The index header gives the entry offset and total size, both relative to the header. Each entry
 /// has a file reference at 0, length at 8, key length at 10 and flags at 12. Flag 1 adds an 8-byte
 /// subnode pointer at the end and flag 2 marks the last entry.
 /// </summary>
 private static void IndexEntries(byte[] bytes,int header,List<IndexEntry> entries){
  if(header<0 || header>bytes.Length-16)throw new InvalidDataException("Invalid NTFS index header.");
  int offset=checked((int)DiskBytes.U32(bytes,header)),size=checked((int)DiskBytes.U32(bytes,header+4));
  if(offset<16 || size<offset || header>bytes.Length-size)throw new InvalidDataException("Invalid NTFS index bounds.");
  for(int at=header+offset;at<header+size;){
   if(at>header+size-16)throw new InvalidDataException("Truncated NTFS index entry.");
   int length=DiskBytes.U16(bytes,at+8),keyLength=DiskBytes.U16(bytes,at+10);
   ushort flags=DiskBytes.U16(bytes,at+12);
   if(length<16 || length%8!=0 || at>header+size-length || keyLength>length-16-((flags&1)!=0?8:0))throw new InvalidDataException("Invalid NTFS index entry bounds.");
   if((flags&2)!=0)break;
   // The key is a filename record: attributes at 56, name length in characters at 64, namespace at
   // 65 and the name from 66.
   if(keyLength<66 || 66+bytes[at+16+64]*2>keyLength)throw new InvalidDataException("Invalid NTFS filename index key.");
   if(bytes[at+16+65]!=2){//Skip DOS-only short names
    string name=Encoding.Unicode.GetString(bytes,at+16+66,bytes[at+16+64]*2);
    // The "." entry is left out.
    if(name!=".")entries.Add(new IndexEntry((long)(DiskBytes.U64(bytes,at) & 0xFFFF_FFFF_FFFFul),name,(FileAttributes)DiskBytes.U32(bytes,at+16+56)));
   }at+=length;
  }
 }
 private List<IndexEntry> DirectoryEntries(long record){
  // Flag bit 2 at offset 22 marks a directory.
  if((DiskBytes.U16(Record(record),22)&2)==0)throw new DirectoryNotFoundException();
  // The index root must index attribute 0x30, filenames; its offset 8 gives the block size and its
  // index header starts at 16.
  var rootBytes=NamedData(record,0x90,"$I30").All(65536);if(rootBytes.Length<32 || DiskBytes.U32(rootBytes,0)!=0x30)throw new InvalidDataException("Missing NTFS filename index.");
  var entries=new List<IndexEntry>();IndexEntries(rootBytes,16,entries);
  var allocation=NamedData(record,0xA0,"$I30");//Large directories have additional INDX blocks and a bitmap.
  if(allocation.Length!=0){
   int blockSize=checked((int)DiskBytes.U32(rootBytes,8));
   if(blockSize<_sectorSize || blockSize>1048576 || blockSize%_sectorSize!=0)throw new InvalidDataException("Invalid NTFS index block size.");
   // Bits are read one byte per block; unset bits mark unused blocks, which are skipped.
   var bitmap=NamedData(record,0xB0,"$I30");var block=new byte[blockSize];var bits=new byte[1];long blocks=allocation.Length/blockSize;
   if(bitmap.Length<(blocks+7)/8)throw new InvalidDataException("Truncated NTFS index bitmap.");
   // Each INDX block is fixed up like an MFT record, and its index header sits at offset 24.
   for(long i=0;i<blocks;i++){ReadExactly(bitmap,i/8,bits);if((bits[0]&(1<<(int)(i%8)))==0)continue;ReadExactly(allocation,i*blockSize,block);Fixup(block,"INDX"u8);IndexEntries(block,24,entries);}
  }return entries.GroupBy(e=>e.Name,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).ToList();
 }
 /// <summary>
 /// Walks segments from the root, accepting both slash styles, matching names case-insensitively
 /// and ignoring empty and "." segments. An empty path yields record 5.
 /// </summary>
 private long Resolve(string path){
  ObjectDisposedException.ThrowIf(_disposed,this);
  ArgumentNullException.ThrowIfNull(path);
  //Root directory is reserved as MFT record 5 on every NTFS volume
  long record=5;
  foreach(string segment in path.Replace('/','\\').Split('\\',StringSplitOptions.RemoveEmptyEntries)){
   if(segment==".")continue;
   if(segment=="..")throw new ArgumentException("Parent traversal is not supported in an image path.",nameof(path));
   var child=DirectoryEntries(record).FirstOrDefault(e=>string.Equals(e.Name,segment,StringComparison.OrdinalIgnoreCase));
   if(child is null)throw new FileNotFoundException("The entry does not exist in the image.",path);
   record=child.Reference;
  }return record;
 }
 /// <summary>
 /// Missing entries and non-directories met mid-path give false; other errors still propagate.
 /// </summary>
 private bool Exists(string path,bool directory){try{return ((DiskBytes.U16(Record(Resolve(path)),22)&2)!=0)==directory;}catch(FileNotFoundException){return false;}catch(DirectoryNotFoundException){return false;}}
 internal bool FileExists(string path)=>Exists(path,false);
 internal bool DirectoryExists(string path)=>Exists(path,true);
 private string[] Children(string path,bool directory){
  // Builds the prefix for returned names, so "a/b/" becomes "\a\b\" and an empty path becomes "\".
  string prefix="\\"+path.Replace('/','\\').Trim('\\');if(prefix!="\\")prefix+="\\";
  // Each listed child's record is loaded to sort directories from files.
  return DirectoryEntries(Resolve(path)).Where(IsListed).Where(e=>((DiskBytes.U16(Record(e.Reference),22)&2)!=0)==directory).Select(e=>prefix+e.Name).ToArray();//System.IO paths begin with '\'
 }
 internal string[] GetDirectories(string path)=>Children(path,true);
 internal string[] GetFiles(string path)=>Children(path,false);
 /// <summary>
 /// Times come from the standard information attribute (0x10): creation at 0, last write at 8, last
 /// access at 24 and attributes at 32. Size is the unnamed $DATA length, and directories report 0.
 /// </summary>
 internal VirtualFileDetails GetFileInfo(string path){
  long record=Resolve(path);
  bool directory=(DiskBytes.U16(Record(record),22)&2)!=0;
  var info=NamedData(record,0x10,"").All(65536);if(info.Length<36)throw new InvalidDataException("Missing NTFS standard information.");
  return new(directory?0:NamedData(record,0x80,"").Length,DateTime.FromFileTimeUtc(DiskBytes.L64(info,0)),DateTime.FromFileTimeUtc(DiskBytes.L64(info,8)),DateTime.FromFileTimeUtc(DiskBytes.L64(info,24)),(FileAttributes)DiskBytes.U32(info,32)|(directory?FileAttributes.Directory:0));
 }
 internal DateTime GetCreationTimeUtc(string path)=>GetFileInfo(path).CreationTimeUtc;
 internal DateTime GetLastWriteTimeUtc(string path)=>GetFileInfo(path).LastWriteTimeUtc;
 internal DateTime GetLastAccessTimeUtc(string path)=>GetFileInfo(path).LastAccessTimeUtc;
 internal FileAttributes GetAttributes(string path)=>GetFileInfo(path).Attributes;
 /// <summary>
 /// Only reading an existing file is accepted; directories are refused before a stream is made over
 /// the unnamed $DATA.
 /// </summary>
 internal Stream OpenFile(string path,FileMode mode,FileAccess access){if(mode!=FileMode.Open || access!=FileAccess.Read)throw new NotSupportedException("The NTFS image reader is read-only.");long record=Resolve(path);if((DiskBytes.U16(Record(record),22)&2)!=0)throw new IOException("Cannot open a directory as a file.");return new NtfsFileStream(NamedData(record,0x80,""));}
 /// <summary>
 /// Reads go straight to NtfsData, which checks whether the volume is disposed, while this stream
 /// checks its own disposal.
 /// </summary>
 private sealed class NtfsFileStream : DiskContentStream {readonly NtfsData _data;internal NtfsFileStream(NtfsData data)=>_data=data;public override long Length=>_data.Length;public override int ReadAt(long position,Span<byte> buffer){ObjectDisposedException.ThrowIf(Disposed,this);return _data.Read(position,buffer);}}
 private sealed record IndexEntry(long Reference,string Name,FileAttributes Attributes);
 /// <summary>
 /// Disposes the source stream and drops cached records; further calls check _disposed and throw
 /// ObjectDisposedException.
 /// </summary>
 public void Dispose(){if(!_disposed){_disposed=true;_source.Dispose();_records.Clear();}}
}
