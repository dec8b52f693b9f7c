using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MBMPlayer.MBM
{
	public class MBMHeader
	{
		public byte SongLength;
		public ushort Id;
		public byte[,] VoiceDataAudio = new byte[16, 9]; // 16 instruments, 9 bytes each
		public byte[] InstrumentListAudio = new byte[16];
		public InstrumentDataMusic[] InstrumentListMusic = new InstrumentDataMusic[16];
		public byte[] ChannelChipSet = new byte[10];
		public byte StartTempo;
		public byte Sustain;
		public string TrackName = "";
		public byte GlobalChipMode;
		public byte[] StartInstrumentsAudio = new byte[9];
		public byte[] StartInstrumentsMusic = new byte[9];
		public byte[,] OriginalInstrumentData = new byte[6, 8]; // 6 instruments, 8 bytes data each
		public byte[] OriginalInstrumentProg = new byte[6];
		public string SampleKitName = "";
		public byte[] DrumSetupMusicPsg = new byte[15];
		public byte[] DrumVolumesMusic = new byte[3];
		public ushort[,] DrumFrequenciesMusic = new ushort[3, 3];
		public byte[] StartReverb = new byte[9];
		public byte LoopPosition;

		/// <summary>
		/// Drum mode is bit 0x20 of the sustain byte.
		/// </summary>
		public bool IsDrumMode => (Sustain & 0x20) != 0;
	}

	public class MBMFile
	{
		private byte[] _rawData = [];
		private int _patternDataOffset;

		public MBMHeader Header { get; } = new MBMHeader();
		public byte[] PositionTable { get; private set; } = [];
		public ushort[] PatternAddresses { get; private set; } = [];
		public byte[] PatternData { get; private set; } = [];
		public bool IsEditMode { get; private set; }

		public static MBMFile Load(string filename)
		{
			var mbm = new MBMFile();
			mbm.LoadFromFile(filename);
			return mbm;
		}

		private void LoadFromFile(string filename)
		{
			// The whole file is kept so that GetPatternDataForPosition can hand out spans into it.
			_rawData = File.ReadAllBytes(filename);

			// ReadByte and ReadUInt16 throw EndOfStreamException on a truncated file, but
			// ReadBytes just returns fewer bytes.
			using var stream = new MemoryStream(_rawData);
			using var reader = new BinaryReader(stream);

			// Read the first byte of the file to check for edit mode
			byte firstByte = reader.ReadByte();
			// A leading 0xFF marks an edit-mode file. The real song length follows it, so every
			// later field sits one byte further on.
			IsEditMode = firstByte == 0xFF;

			if (IsEditMode)
			{
				// Editmode exclusive parameters: songlength
				Header.SongLength = reader.ReadByte();
			}
			else
			{
				// Regular MBM file, songlength is the first byte
				Header.SongLength = firstByte;
			}

			// MBM ID
			Header.Id = reader.ReadUInt16();

			// Read instrument data, 16 instruments, 9 bytes each (Instr.Len.)
			for (int i = 0; i < 16; ++i)
			{
				for (int j = 0; j < 9; j++)
				{
					Header.VoiceDataAudio[i, j] = reader.ReadByte();
				}
			}

			// Read 16 bytes, one for each instrument definition (musmdct.Id1)
			for (int i = 0; i < 16; ++i)
			{
				Header.InstrumentListAudio[i] = reader.ReadByte();
			}

			// Read 16x2 bytes, 16 instruments and volumes (musmdct.InsNote...)
			for (int i = 0; i < 16; ++i)
			{
				Header.InstrumentListMusic[i].Instrument = reader.ReadByte();
				Header.InstrumentListMusic[i].Volume = reader.ReadByte();
			}

			// Chip to use in each track (10 tracks) (tchip[i])
			for (int i = 0; i < 10; ++i)
			{
				Header.ChannelChipSet[i] = reader.ReadByte();
			}

			// Tempo from start of song (sgtempo)
			Header.StartTempo = reader.ReadByte();

			// Song sustain value (sgsustain), NOTE: this is stored in three different places
			// Currently only used for drum mode detection so just using the value from this location
			Header.Sustain = reader.ReadByte();

			// Name of the song (musics.nam[0])
			byte[] nameBuffer = reader.ReadBytes(40);
			// Names are fixed-width fields padded with NULs or spaces, which are trimmed here.
			Header.TrackName = Encoding.ASCII.GetString(nameBuffer).TrimEnd('\0', ' ');

			// Global chip setup (sgchipmode)
			Header.GlobalChipMode = reader.ReadByte();

			// Instrument to use from start of song in each track (tinst[i] for audiochips)
			for (int i = 0; i < 9; ++i)
			{
				Header.StartInstrumentsAudio[i] = reader.ReadByte();
			}

			// Instrument to use from start of song in each track (tinst[i] for MUSIC)
			for (int i = 0; i < 9; ++i)
			{
				Header.StartInstrumentsMusic[i] = reader.ReadByte();
			}

			// Instrument data from start of song for music chip instruments 10-15
			for (int i = 0; i < 6; ++i)
			{
				// (origin[i+24])
				for (int j = 0; j < 8; j++)
				{
					Header.OriginalInstrumentData[i, j] = reader.ReadByte();
				}
			}

			// OPLL programs for music chip instruments 10-15 (prgorg[i])
			for (int i = 0; i < 6; ++i)
			{
				Header.OriginalInstrumentProg[i] = reader.ReadByte();
			}

			// Sample kit name (name[1] in edit, name[0] in regular)
			byte[] sampleKitBuffer = reader.ReadBytes(8);
			Header.SampleKitName = Encoding.ASCII.GetString(sampleKitBuffer).TrimEnd('\0', ' ');

			// SSG setup (sgpsg[i]);
			for (int i = 0; i < 15; ++i)
			{
				Header.DrumSetupMusicPsg[i] = reader.ReadByte();
			}

			// Drum volumes from start of song (sgvol[i])
			for (int i = 0; i < 3; ++i)
			{
				Header.DrumVolumesMusic[i] = reader.ReadByte();
			}

			// Periodic drum frequencies from start of song (sgfrequency[i][j])
			for (int i = 0; i < 3; ++i)
			{
				for (int j = 0; j < 3; ++j)
				{
					// BinaryReader always reads little-endian values.
					Header.DrumFrequenciesMusic[i, j] = reader.ReadUInt16();
				}
			}

			// spare 2 bytes
			reader.ReadBytes(2);

			// Reverb values for tracks at start of song (sguse[j])
			for (int i = 0; i < 9; ++i)
			{
				Header.StartReverb[i] = reader.ReadByte();
			}

			// Loop position
			Header.LoopPosition = reader.ReadByte();

			// Position table details:
			// If the editmode flag is set, there is no valid songlength, and the table is 200 entries long
			// Otherwise songlength + 1 bytes with sequence pattern numbers
			int sequenceTableLength = IsEditMode ? 200 + 1 : Header.SongLength + 1;
			// Edit mode always stores 201 entries, whatever the song length is.
			PositionTable = reader.ReadBytes(sequenceTableLength);

			// Find POSMAX, the highest pattern number in use
			// MBM editmode supports 128 patterns, classic MBM supports 63
			int maxPatternNumber = 0;
			// Only entries up to the song length are scanned, so in edit mode the rest of the
			// 201-entry table does not raise the pattern count.
			for (int i = 0; i < PositionTable.Length && i <= Header.SongLength; ++i)
			{
				if (PositionTable[i] > maxPatternNumber)
				{
					maxPatternNumber = PositionTable[i];
				}
			}

			// Pattern offset table, formatted as uint16, offset from start of pattern data
			PatternAddresses = new ushort[maxPatternNumber];
			for (int i = 0; i < maxPatternNumber; ++i)
			{
				PatternAddresses[i] = reader.ReadUInt16();
			}

			// For easier pattern access, store the remaining data directly
			_patternDataOffset = (int)stream.Position;
			// Everything after the address table is kept, and its file offset is recorded.
			PatternData = reader.ReadBytes((int)(stream.Length - stream.Position));
		}

		public byte[] GetPatternData(int patternNumber)
		{
			// Pattern numbers are 1-based in MBM format
			if (patternNumber < 1 || patternNumber > PatternAddresses.Length)
				return [];

			// Get the offset for this pattern from the address table
			// Edit mode and regular mode have a different base offset for patterns
			int baseOffset = IsEditMode ? 0x241 : 0x178 + Header.SongLength + 1;
			// 0x178 is the regular header size (376 bytes), so the regular base is where the
			// position table ends: a song length of 10 gives 0x178 + 11 = 0x183. PatternData starts
			// after the address table, two bytes a pattern further on. Addresses below the data or
			// past it yield an empty result.
			int patternOffset = PatternAddresses[patternNumber - 1] - baseOffset - PatternAddresses.Length * 2;

			// Ensure a valid offset
			if (patternOffset < 0 || patternOffset >= PatternData.Length)
				return [];

			// This copies everything from the pattern start to the end of the pattern data; the
			// caller must detect the pattern's end.
			return PatternData.Skip(patternOffset).ToArray();
		}

		public ReadOnlySpan<byte> GetPatternDataForPosition(int position)
		{
			if (position < 0 || position >= PositionTable.Length)
				return ReadOnlySpan<byte>.Empty;

			int patternNumber = PositionTable[position];
			if (patternNumber < 1 || patternNumber > PatternAddresses.Length)
				return ReadOnlySpan<byte>.Empty;

			// Unlike GetPatternData, the stored address is used unchanged as an offset into the
			// whole file image.
			int patternOffset = PatternAddresses[patternNumber - 1];
			if (patternOffset < 0 || patternOffset >= _rawData.Length)
				return ReadOnlySpan<byte>.Empty;

			// Return the slice starting from the pattern offset to the end of the song
			return new ReadOnlySpan<byte>(_rawData, patternOffset, _rawData.Length - patternOffset);
		}
	}

	public class NoteData
	{
		public byte LastNote;
		public byte LastInstrument;
		public byte LastFrequencyLow;
		public byte LastFrequencyHigh;
		public byte NextFrequencyLow;
		public byte NextFrequencyHigh;
		public byte Brightness;
	}

	public class ChannelStatus
	{
		// For audio chip only (ch < 9)
		public NoteData Audio = new NoteData();

		// For MSX-Music chip only (ch < 9)
		public NoteData Music = new NoteData();

		public int FrequencyMode;

		public sbyte PitchBendValue;

		public byte ReverbValue;
	}
}
