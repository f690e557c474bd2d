/*
 * Builds WAV files in memory with Wav and feeds them to WaveFiles.Read, checking decoded sample
 * values, chunk skipping, resampling to 48 kHz and rejection of malformed input; one test writes
 * with WaveFiles.Write and reads back. Wav is internal so other tests can build sample files too.
 * Its block and chunk parameters let a test declare a mismatched frame size or insert a foreign
 * chunk before data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using VeldeRel;
using Xunit;

namespace VeldeRelLab.Tests {
  // Sample import: the formats WaveFiles.Read takes, how it reads them, and the files it refuses.
  public class WaveFileTests {
    // A RIFF/WAVE file: a fmt chunk (40 bytes for the extensible format), then chunk, then the data padded to an even length.
    internal static byte[] Wav(int format,int channels,int rate,int bits,byte[] data,int block=-1,byte[] chunk=null) {
      // The default block is channels*bits/8 bytes per frame, for example 4 for 16-bit stereo.
      var m=new MemoryStream();var w=new BinaryWriter(m);bool ext=format==65534;if(block<0)block=channels*bits/8;
      // The RIFF size is left 0 and reads of these files still succeed, so the reader does not
      // depend on it.
      w.Write(Encoding.ASCII.GetBytes("RIFF"));w.Write(0);w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));w.Write(ext?40:16);
      w.Write((ushort)format);w.Write((ushort)channels);w.Write(rate);w.Write(rate*block);w.Write((ushort)block);w.Write((ushort)bits);
      // Extensible files add a 22-byte extension: valid bits, a zero channel mask, and a subformat
      // whose first two bytes give format 1, followed by 14 zero bytes.
      if(ext){w.Write((ushort)22);w.Write((ushort)bits);w.Write(0);w.Write((ushort)1);w.Write(new byte[14]);}
      // An odd data length gets one pad byte, so chunks stay on even boundaries.
      if(chunk!=null)w.Write(chunk);w.Write(Encoding.ASCII.GetBytes("data"));w.Write(data.Length);w.Write(data);if(data.Length%2==1)w.Write((byte)0);return m.ToArray();
    }
    static Clip Read(byte[] file) { using(var s=new MemoryStream(file))return WaveFiles.Read(s); }

    /// <summary>
    /// Integer samples are scaled so the most negative code gives -1. 8-bit is unsigned around 128,
    /// so 192 gives 0.5; 16-bit 0x4000 and 24-bit 0x400000 also give 0.5, and 24-bit FF FF FF gives
    /// -1/8388608. Mono files fill Right with the same values as Left.
    /// </summary>
    [Theory]
    [InlineData(1,1,8,new byte[]{0,128,192},new float[]{-1,0,.5f},new float[]{-1,0,.5f})]
    [InlineData(1,2,16,new byte[]{0,128,0,64,0,64,0,0},new float[]{-1,.5f},new float[]{.5f,0})]
    [InlineData(1,1,24,new byte[]{255,255,255,0,0,64},new float[]{-1/8388608f,.5f},new float[]{-1/8388608f,.5f})]
    [InlineData(1,1,32,new byte[]{0,0,0,128,0,0,0,64},new float[]{-1,.5f},new float[]{-1,.5f})]
    [InlineData(3,1,32,new byte[]{0,0,32,64,0,0,16,65},new float[]{2.5f,4},new float[]{2.5f,4})]
    [InlineData(65534,1,16,new byte[]{0,128,0,64},new float[]{-1,.5f},new float[]{-1,.5f})]
    public void ReadsEachSampleFormatItAccepts(int format,int channels,int bits,byte[] data,float[] left,float[] right) {
      var clip=Read(Wav(format,channels,48000,bits,data));Assert.Equal(left,clip.Left);Assert.Equal(right,clip.Right);
    }
    [Fact] public void SkipsOtherChunksWithTheirPadByte() {
      // The LIST chunk declares 3 bytes, so the reader must also skip its pad byte to find data.
      Assert.Equal(new float[]{-1,.5f},Read(Wav(1,1,48000,16,new byte[]{0,128,0,64},chunk:new byte[]{(byte)'L',(byte)'I',(byte)'S',(byte)'T',3,0,0,0,1,2,3,0})).Left);
    }
    [Fact] public void ResamplesOtherRatesTo48kHz() {
      var data=Enumerable.Repeat(new byte[]{0,64},4410).SelectMany(b=>b).ToArray();
      // 4410 frames at 44.1 kHz, which is 0.1 s, become 4800 frames. Away from the first and last
      // 100 frames, the constant 0.5 stays within 0.001.
      var clip=Read(Wav(1,1,44100,16,data));Assert.Equal(4800,clip.Count);Assert.All(clip.Left.Skip(100).Take(4600),v=>Assert.InRange(v,.499f,.501f));
      // The same data at 96 kHz halves to 2205 frames, and 20 s at 192 kHz gives 960000 frames,
      // which shows 20 s is within the length limit.
      Assert.Equal(2205,Read(Wav(1,1,96000,16,data)).Count);
      Assert.Equal(960000,Read(Wav(1,2,192000,32,new byte[20*192000*8])).Count);
    }
    [Fact] public void WritesFullScaleAt24BitsWithoutWrapping() {
      // +1 would need code 8388608, beyond the 24-bit range, so 1 and 2 are written as 8388607 and
      // -1 and -2 as -8388608.
      using(var m=new MemoryStream()){WaveFiles.Write(m,new Clip{Left=new float[]{1,-1,2},Right=new float[]{-1,1,-2}},24);m.Position=0;var back=WaveFiles.Read(m);Assert.Equal(new[]{8388607/8388608f,-1,8388607/8388608f},back.Left);Assert.Equal(new[]{-1,8388607/8388608f,-1},back.Right);}
    }
    [Theory]
    [InlineData("not RIFF")] [InlineData("not WAVE")] [InlineData("chunk past the end")] [InlineData("short fmt")] [InlineData("no data")]
    [InlineData("ADPCM")] [InlineData("three channels")] [InlineData("7999 Hz")] [InlineData("12 bits")] [InlineData("16-bit float")]
    [InlineData("wrong block")] [InlineData("one frame")] [InlineData("over 30 s")] [InlineData("NaN")]
    public void RefusesFilesItCannotRead(string fault) {
      // The fmt size sits at bytes 16 to 19, and a 36-byte file ends before data. Over 30 s is
      // 240008 frames at 8000 Hz, 8 frames past 30 s. Wrong block declares 2 bytes for 16-bit
      // stereo, and one frame gives a two-byte data chunk.
      byte[] good=Wav(1,1,48000,16,new byte[8]),file=
        fault=="not RIFF"?Encoding.ASCII.GetBytes("RIFX").Concat(good.Skip(4)).ToArray():
        fault=="not WAVE"?good.Take(8).Concat(Encoding.ASCII.GetBytes("AVI ")).Concat(good.Skip(12)).ToArray():
        fault=="chunk past the end"?good.Take(good.Length-1).ToArray():
        fault=="short fmt"?good.Take(16).Concat(new byte[]{14,0,0,0}).Concat(good.Skip(20)).ToArray():
        fault=="no data"?good.Take(36).ToArray():
        fault=="ADPCM"?Wav(2,1,48000,16,new byte[8]):fault=="three channels"?Wav(1,3,48000,16,new byte[12]):fault=="7999 Hz"?Wav(1,1,7999,16,new byte[8]):
        fault=="12 bits"?Wav(1,1,48000,12,new byte[8],2):fault=="16-bit float"?Wav(3,1,48000,16,new byte[8]):fault=="wrong block"?Wav(1,2,48000,16,new byte[8],2):
        fault=="one frame"?Wav(1,1,48000,16,new byte[2]):fault=="over 30 s"?Wav(1,1,8000,8,new byte[240008]):
        Wav(3,1,48000,32,BitConverter.GetBytes(float.NaN).Concat(new byte[4]).ToArray());
      Assert.Throws<InvalidDataException>(()=>Read(file));
    }
  }
}
