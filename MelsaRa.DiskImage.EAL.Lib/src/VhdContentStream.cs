/*
 * Exposes the contents of a fixed, dynamic or differencing VHD image as a flat byte range. The
 * constructor validates the footer and, for sparse types, the dynamic header and block table. For
 * differencing images it then opens the parent. Reads and writes run under Gate. Fixed images map
 * positions straight onto the file, while sparse images translate each position through the block
 * table and a per-sector bitmap, using ReadParent for data not present here.
 */
using System.Buffers.Binary;
using System.Text;
namespace MelsaRa.DiskImage.EAL.Lib;
internal sealed class VhdContentStream : ImageContentStream
{
    readonly byte[] _footer; readonly uint[] _bat;
    readonly long _capacity, _tableOffset; readonly int _blockSize, _bitmapSize; readonly Geometry _geometry; readonly VirtualDiskType _type; readonly Guid _id;
    public override long Length=>_capacity; public override Geometry Geometry=>_geometry; internal override Guid Identifier=>_id; internal override VirtualDiskType DiskType=>_type;
    static uint Be32(ReadOnlySpan<byte>b,int p)=>BinaryPrimitives.ReadUInt32BigEndian(b[p..]); static long Be64(ReadOnlySpan<byte>b,int p)=>checked((long)BinaryPrimitives.ReadUInt64BigEndian(b[p..]));
    /// <summary>
    /// The stored checksum must equal the one's complement of the sum of every byte outside the
    /// four-byte checksum field.
    /// </summary>
    static void ValidateChecksum(byte[]bytes,int field) { uint sum=0; for(int i=0;i<bytes.Length;i++)if(i<field|| i>=field+4)sum+=bytes[i]; if(~sum!=Be32(bytes,field))throw new InvalidDataException("Invalid VHD checksum."); }
    internal VhdContentStream(FileStream file,string path,HashSet<string>ancestors):base(file)
    {
        if(file.Length<512)throw new InvalidDataException("Truncated VHD footer.");
        // The footer is looked for in the last 512 bytes first, then in the copy at the start of
        // the file.
        _footer=ReadFile(file.Length-512,512); if(!_footer.AsSpan(0,8).SequenceEqual("conectix"u8.ToArray()))_footer=ReadFile(0,512); if(!_footer.AsSpan(0,8).SequenceEqual("conectix"u8.ToArray()))throw new InvalidDataException("Invalid VHD signature."); ValidateChecksum(_footer,64);
        // Any nonzero byte from footer offset 85 onward makes a writable open fail, so such images
        // can only be read.
        if(file.CanWrite && _footer.AsSpan(85).IndexOfAnyExcept((byte)0)>=0)throw new NotSupportedException("A VHD written by the DiskImage engine can only be opened read-only.");
        // Capacity must be positive, a multiple of 512 and not above the fixed upper bound; the
        // identifier bytes are read big-endian.
        _capacity=Be64(_footer,48); if(_capacity<=0 || _capacity>2190433320960 || _capacity%512!=0)throw new InvalidDataException("Invalid VHD capacity."); _geometry=new Geometry(BinaryPrimitives.ReadUInt16BigEndian(_footer.AsSpan(56)),_footer[58],_footer[59],512); _id=new Guid(_footer.AsSpan(68,16),true);
        _type=Be32(_footer,60) switch{2=>VirtualDiskType.Fixed,3=>VirtualDiskType.Dynamic,4=>VirtualDiskType.Differencing,_=>throw new InvalidDataException("Unsupported VHD allocation type.")}; _bat=[];
        // _bat is set empty above so fixed images, which return here, never hold a null table;
        // their whole capacity must fit before the trailing footer.
        if(_type==VirtualDiskType.Fixed){if(_capacity>file.Length-512)throw new InvalidDataException("Truncated fixed VHD.");return;}
        var dynamic=ReadFile(Be64(_footer,16),1024); if(!dynamic.AsSpan(0,8).SequenceEqual("cxsparse"u8.ToArray()))throw new InvalidDataException("Invalid VHD dynamic header."); ValidateChecksum(dynamic,36);
        _tableOffset=Be64(dynamic,16); uint entries=Be32(dynamic,28); _blockSize=checked((int)Be32(dynamic,32));
        // Block size must be a power of two from 512 to 2^28, and the table must cover every block
        // of the capacity. The bitmap has one bit per 512-byte sector, padded to a whole sector: a
        // 2 MiB block has 4096 sectors, so 512 bitmap bytes.
        if(_blockSize<512 || _blockSize>1<<28 ||(_blockSize&(_blockSize-1))!=0 ||entries>1<<24 ||(ulong)entries<(ulong)((_capacity+_blockSize-1)/_blockSize))throw new InvalidDataException("Invalid VHD block table."); _bitmapSize=checked((int)DiskBytes.Align((_blockSize/512+7)/8,512));
        byte[] table=ReadFile(_tableOffset,checked((int)entries*4)); _bat=new uint[(int)entries]; var floor=DiskBytes.Align(Math.Max(Be64(_footer,16)+1024,_tableOffset+entries*4L),512);
        // uint.MaxValue marks an unallocated block; any other entry is a sector number whose
        // bitmap and data must lie after the headers and table and before the trailing footer.
        for(int i=0;i<_bat.Length;i++){uint value=Be32(table,i*4); if(value!=uint.MaxValue &&((long)value*512<floor || (long)value*512>file.Length-512-_bitmapSize-_blockSize))throw new InvalidDataException("VHD block points outside its payload area."); _bat[i]=value;}
        if(_type!=VirtualDiskType.Differencing)return;
        // Of the eight parent locators, only W2ru and W2ku entries are read, as UTF-16LE paths of
        // even length up to 65536 bytes; the big-endian parent name at offset 64 is added last.
        var paths=new List<string>(); for(int i=0;i<8;i++){int e=576+i*24; var code=Encoding.ASCII.GetString(dynamic,e,4); if(code is"W2ru" or"W2ku"){int len=checked((int)Be32(dynamic,e+8)); if(len<=0||len>65536||len%2!=0)throw new InvalidDataException("Invalid VHD parent locator."); paths.Add(Encoding.Unicode.GetString(ReadFile(Be64(dynamic,e+16),len)).TrimEnd('\0'));}}
        var name=Encoding.BigEndianUnicode.GetString(dynamic,64,512).TrimEnd('\0'); if(!string.IsNullOrWhiteSpace(name))paths.Add(name);
        // The opened parent must carry the identifier stored in the dynamic header; otherwise it
        // is disposed and cleared before throwing.
        OpenParent(path,paths,ancestors); var parentId=new Guid(dynamic.AsSpan(40,16),true); if(Parent!.Identifier!=parentId){Parent.Dispose();Parent=null;throw new InvalidDataException("VHD parent identifier does not match.");}
    }
    /// <summary>
    /// Bitmaps keyed by block index, emptied all at once when 256 are held.
    /// </summary>
    readonly Dictionary<int,byte[]> _bitmaps = new();
    public override int ReadAt(long position,Span<byte> buffer)
    {
        // The request is trimmed to what Limit allows, and that count is returned.
        int total=Limit(position,buffer.Length); buffer=buffer[..total];
        lock(Gate){if(_type==VirtualDiskType.Fixed){ReadFile(position,buffer);return total;} while(!buffer.IsEmpty){int block=checked((int)(position/_blockSize)),offset=(int)(position%_blockSize),len=Math.Min(buffer.Length,_blockSize-offset); uint entry=_bat[block]; long physical=entry*512L;
            if(entry==uint.MaxValue){ReadParent(position,buffer[..len]);position+=len;buffer=buffer[len..];continue;}
            if(!_bitmaps.TryGetValue(block,out var bitmap)){if(_bitmaps.Count>=256)_bitmaps.Clear();bitmap=ReadFile(physical,_bitmapSize);_bitmaps[block]=bitmap;}
            // Bits run most significant first: sector 0 of a block is bit 0x80 of byte 0.
            bool present(int sector)=>(bitmap[sector/8]&(0x80>>(sector%8)))!=0;
            // Gathers a run of sectors sharing the first sector's presence. For offset 700 and len
            // 2000, the run starts with the 324 bytes left in sector 1 and grows a sector at a
            // time while the bit matches.
            bool first=present(offset/512); int count=Math.Min(len,512-offset%512); while(count<len && present((offset+count)/512)==first)count+=Math.Min(512,len-count);
            if(first)ReadFile(physical+_bitmapSize+offset,buffer[..count]);else ReadParent(position,buffer[..count]);
            position+=count;buffer=buffer[count..];} return total;}
    }
    public override void WriteAt(long position,ReadOnlySpan<byte>buffer)
    {
        ValidateWrite(position,buffer.Length);
        lock(Gate){
        if(_type==VirtualDiskType.Fixed){WriteFile(position,buffer);return;}
        while(!buffer.IsEmpty){int block=checked((int)(position/_blockSize)),offset=(int)(position%_blockSize),len=Math.Min(buffer.Length,_blockSize-offset);
            // An allocated block whose bitmap is all 0xff has every sector here, so the bytes are
            // written in place.
            if(_bat[block]!=uint.MaxValue && Array.TrueForAll(_bitmaps.TryGetValue(block,out var map)?map:ReadFile(_bat[block]*512L,_bitmapSize),b=>b==0xff)){WriteFile(_bat[block]*512L+_bitmapSize+offset,buffer[..len]);position+=len;buffer=buffer[len..];continue;}
            // Otherwise the whole block is rebuilt through ReadAt, merging parent and local
            // sectors and clipping a last partial block at Length, and the new bytes are laid over
            // it.
            var data=new byte[_blockSize]; ReadAt((long)block*_blockSize,data.AsSpan(0,(int)Math.Min(_blockSize,Length-(long)block*_blockSize))); buffer[..len].CopyTo(data.AsSpan(offset));
            uint existing=_bat[block]; long physical;
            // A new block goes where the old footer began; the file grows by bitmap, block and
            // footer, and the footer is rewritten at the new end. The sector number must stay
            // below uint.MaxValue, the unallocated marker.
            if(existing==uint.MaxValue){physical=DiskBytes.Align(File.Length-512,512);if(physical/512>=uint.MaxValue)throw new IOException("VHD block offset exceeds the format limit.");File.SetLength(checked(physical+_bitmapSize+_blockSize+512));WriteFile(physical+_bitmapSize+_blockSize,_footer);}
            else physical=(long)existing*512;
            WriteFile(physical+_bitmapSize,data);
            // The whole block now holds data, so every bitmap bit is set; the big-endian table
            // entry is written to disk before the in-memory table changes.
            var map2=new byte[_bitmapSize];Array.Fill(map2,(byte)0xff);WriteFile(physical,map2);if(_bitmaps.Count>=256)_bitmaps.Clear();_bitmaps[block]=map2;var bytes=new byte[4];BinaryPrimitives.WriteUInt32BigEndian(bytes,checked((uint)(physical/512)));WriteFile(_tableOffset+block*4L,bytes);_bat[block]=(uint)(physical/512);
            position+=len;buffer=buffer[len..];} }
    }
}
