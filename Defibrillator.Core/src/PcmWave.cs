/*
 * Reads a whole WAV stream into memory under a size cap, then walks its RIFF chunks. It accepts
 * only one mono 16-bit PCM format chunk at 44100 or 48000 Hz and one non-empty data chunk, and
 * converts the samples to floats.
 */
using System.IO; using System.Text;
namespace Defibrillator.Core;
/// <summary>Strict external WAV parser; never extends or loops audio.</summary>
public sealed class PcmWave {
    public int SampleRate { get; } public float[] Samples { get; } public double Seconds => Samples.Length/(double)SampleRate;
    PcmWave(int rate,float[] samples) { SampleRate=rate; Samples=samples; }
    public static PcmWave Read(Stream input) {
        using var raw=new MemoryStream();
        // The cap is tested after each write, so reading stops as soon as the buffered total
        // passes 400000 bytes.
        var buf=new byte[4096]; int n; while((n=input.Read(buf,0,buf.Length))>0) { raw.Write(buf,0,n); if(raw.Length>400000) throw new InvalidDataException("Animal WAV exceeds size limit."); }
        raw.Position=0; using var r=new BinaryReader(raw,Encoding.ASCII,true); string Four()=>Encoding.ASCII.GetString(r.ReadBytes(4));
        if(raw.Length<44||Four()!="RIFF") throw new InvalidDataException("Expected RIFF WAV.");
        // The RIFF size field excludes its own 8-byte header, so adding 8 must give exactly the
        // buffered length.
        long riffEnd=r.ReadUInt32()+8L; if(riffEnd!=raw.Length||Four()!="WAVE") throw new InvalidDataException("Invalid WAV container.");
        int rate=0; bool fmt=false; byte[] data=null;
        while(raw.Position+8<=raw.Length) {
            // next is where the following chunk starts; a declared size running past the buffer is
            // rejected before any payload is read.
            string id=Four(); uint size=r.ReadUInt32(); long next=raw.Position+size; if(next>raw.Length) throw new InvalidDataException("Truncated WAV chunk.");
            if(id=="fmt ") {
                if(fmt||size<16) throw new InvalidDataException("Expected mono PCM.");
                ushort f=r.ReadUInt16(), ch=r.ReadUInt16(); rate=r.ReadInt32(); int bps=r.ReadInt32(); ushort align=r.ReadUInt16(), bits=r.ReadUInt16();
                // Byte rate must equal rate×2 for mono 16-bit, for example 88200 at 44100 Hz.
                if(f!=1||ch!=1) throw new InvalidDataException("Expected mono PCM."); if((rate!=44100&&rate!=48000)||bits!=16||align!=2||bps!=rate*2) throw new InvalidDataException("Expected PCM16 at 44100/48000 Hz.");
                fmt=true;
            } else if(id=="data") {
                if(data!=null||size==0||size%2!=0) throw new InvalidDataException("Invalid PCM data.");
                data=r.ReadBytes((int)size);
            }
            // Chunks with an odd size carry one pad byte, which is skipped here. Unknown chunks
            // are passed over the same way.
            raw.Position=next+(size%2); if(raw.Position>raw.Length) throw new InvalidDataException("Missing WAV padding.");
        }
        // The limit counts samples: at 48000 Hz, at most 144000 samples, or 288000 data bytes.
        if(!fmt||data==null||data.Length/2>rate*3) throw new InvalidDataException("Missing audio or clip exceeds three seconds.");
        // Each sample is a little-endian signed 16-bit value divided by 32768, giving a range of
        // [-1, 1).
        var samples=new float[data.Length/2]; for(int i=0;i<samples.Length;i++) samples[i]=(short)(data[2*i]|data[2*i+1]<<8)/32768f;
        return new PcmWave(rate,samples);
    }
}
