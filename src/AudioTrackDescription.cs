/*
 * Describes a mono 48 kHz PCM audio track and builds its sample table from an audio index reader.
 * The constructor takes the first and last frame from the index. MakeFourCC picks the codec tag
 * and sample width from the media type. CreateStbl lays the samples out in fixed-size chunks and
 * keeps the stsc, stsz and stco atoms in inherited fields. OutputFrame uses those atoms to copy
 * each chunk from the track stream into the movie stream and rewrites the chunk offset to its new
 * place, so CreateStbl must run before any OutputFrame call.
 */
using System;
using System.IO;

namespace IxmeZo.Seltaro.QtCreator
{
    public class AudioTrackDescription : TrackDescription
    {
        protected AudioIndexReader idxReader;
        /// <summary>
        /// Sample index within the index data where this track's audio starts; CreateStbl
        /// multiplies it by the bytes per sample to get the byte offset of the first chunk.
        /// </summary>
        private UInt32 offsetIntoAudioChunk;
        public UInt16 sampleWidth = 16;
        /// <summary>
        /// Index of the last chunk copied by OutputFrame; -1 means none yet, so the first call
        /// always copies a chunk.
        /// </summary>
        private Int64 currentChunk = -1;

        public AudioTrackDescription(string name, string indexFile, Boolean inProgress)
            : base(name, indexFile)
        {
            sampleSize = 1;
            SetTrackAsAudio();
            fourCC = "sowt";
            timeScale = 48000;
            chunkSizeInBytes = 262144;
            idxReader = new AudioIndexReader(trackIndexName, inProgress);
            // The frame range comes from the reader, whose frame values depend on its
            // fields-per-frame setting; SetFieldsPerFrame re-reads them for that reason.
            offsetIntoAudioChunk = idxReader.FirstSampleInBlock;
            firstFrame = idxReader.FirstFrame;
            lastFrame = idxReader.LastFrame;
        }

        public override void CloseFile()
        {
            if (idxReader != null)
            {
                idxReader.CloseFile();
            }
        }

        public override void MakeFourCC()
        {
            if (!ReadyToMakeFourCC())
            {
                return;
            }

            compressorName = "Vendor PCM Audio";
            switch (mediaType)
            {
                case "Pcm16":
                    fourCC = "sowt";
                    sampleWidth = 16;
                    break;

                case "Pcm24":
                    fourCC = "42ni";
                    sampleWidth = 24;
                    break;

                default:
                    throw new QtErrorException("Unknown Video type" + mediaType);
            }

            // Each chunk holds 131072 samples whatever the width: 16-bit gives 262144 bytes and
            // 24-bit gives 393216 bytes.
            chunkSizeInBytes = 131072 * sampleWidth / 8;
            chunkSizeInFrames = chunkSizeInBytes / (sampleWidth * timeScale);
        }

        public override Tapt CreateTapt()
        {
            return null;
        }

        public override Stbl CreateStbl()
        {
            Stbl stbl = new Stbl();
            Stsc stsc;
            Stts stts;
            Stsz stsz;
            Stco stco;
            Stsd stsd = CreateStsd();

            // Clamps the media in-point to the first indexed frame and the out-point to one past
            // the last indexed frame, so the table never covers frames the index lacks.
            SetMinMediaInWithFrames(idxReader.FirstFrame);
            if (GetReferentialToStartInFrames(lastFrame + 1) < GetMediaOutFrames())
            {
                SetMediaOutWithFrames(lastFrame + 1);
            }

            stbl.FirstFrameInTrak = 0;
            // Converts the shifted media-in point to 48 kHz samples; adding half of frameRate
            // before dividing rounds to nearest.
            stbl.FirstPlayableFrameInTrakShifted = (UInt32)((GetMediaInFramesShifted() * 48000UL + frameRate / 2) / frameRate);
            stbl.LastFrameInTrak = GetMediaOutFrames();
            stbl.LastPlayableFrameInTrakShifted = GetDurationShifted();

            stts = CreateStts();
            stscAtom = stsc = CreateStsc();
            stszAtom = stsz = CreateStsz();
            stcoAtom = stco = CreateStco();

            // Total sample count; the lines below split it into full chunks and a remainder.
            // Example with 16-bit samples: 262144-byte chunks hold 131072 samples, so 300000
            // samples give 2 full chunks and a remainder of 37856.
            UInt32 totalSamples = (UInt32)(TimeShift(GetMediaOutFrames()) * 48000UL / frameRate);
            Int32 bytesPerSample = sampleWidth / 8;
            Int32 samplesPerChunk = chunkSizeInBytes / bytesPerSample;
            Int32 fullChunks = (Int32)totalSamples / samplesPerChunk;
            Int32 remainder = (Int32)totalSamples - fullChunks * samplesPerChunk;

            // Every sample has duration 1 in the 48 kHz time scale, so one stts entry covers the
            // whole track.
            stts.SetUnitSize(1);
            stts.AddValues(totalSamples / stts.GetUnitSize(), stts.GetUnitSize());

            // A track shorter than one chunk gets a single stsc run holding all samples. Otherwise
            // one run for the full chunks starts at chunk 1, and a remainder adds a second run
            // starting at chunk fullChunks + 1 (chunk 3 holding 37856 samples in the example
            // above).
            if (totalSamples < samplesPerChunk)
            {
                stsc.AddValues(1, totalSamples, 1);
                countFullChunks = 0;
                finalChunkSize = remainder;
            }
            else
            {
                stsc.AddValues(1, (UInt32)samplesPerChunk, 1);
                countFullChunks = fullChunks;
                if (remainder > 0)
                {
                    stsc.AddValues((UInt32)(fullChunks + 1), (UInt32)remainder, 1);
                    finalChunkSize = remainder;
                }
            }

            stsz.sampleSize = (UInt32)sampleSize;
            stsz.SetNumberOfEntries(totalSamples);

            Int64 chunkOffset = 0;
            // One stco entry per chunk, the partial one included; with zero samples the loop adds
            // none.
            Int32 chunkCount = fullChunks;
            if (remainder > 0)
            {
                chunkCount++;
            }

            // These offsets are byte positions in the source track data, starting at the first
            // sample's position; OutputFrame later replaces each with its place in the movie
            // stream. In the example the chunk lengths are 262144, 262144 and 75712.
            chunkOffset = offsetIntoAudioChunk * bytesPerSample;
            // The buffer must hold a whole chunk, since OutputFrame reads each chunk in a single
            // call.
            maximumBufferSizeNeeded = (UInt32)chunkSizeInBytes;
            Int64 bytesLeft = totalSamples * bytesPerSample;
            for (Int32 i = 0; i < chunkCount; i++)
            {
                if (bytesLeft < chunkSizeInBytes)
                {
                    stco.AddValues(chunkOffset, (UInt32)bytesLeft);
                }
                else
                {
                    stco.AddValues(chunkOffset, (UInt32)chunkSizeInBytes);
                }
                chunkOffset += chunkSizeInBytes;
                bytesLeft -= chunkSizeInBytes;
            }

            // Child order here is the order in which the atoms are written.
            stbl.AddAtom(stsd);
            stbl.AddAtom(stts);
            stbl.AddAtom(stsc);
            stbl.AddAtom(stsz);
            stbl.AddAtom(stco);
            return stbl;
        }

        public override Stsd CreateStsd()
        {
            SoundStsd stsd = new SoundStsd();
            stsd.SetFormat(fourCC);
            stsd.SetVersion(0);
            stsd.SetChannelCount(1);
            stsd.SetSubVersion(1);

            // The 42ni and 23ni tags are written as in24 and in32 with the endian flag set. The
            // fourCC field is rewritten too, so a later call takes the in24 or in32 branch and
            // clears the flag. An unlisted tag gets no sample size.
            switch (fourCC)
            {
                case "sowt":
                case "twos":
                    stsd.SetSampleSize(sampleWidth);
                    break;

                case "42ni":
                    stsd.SetEndian(true);
                    stsd.SetSampleSize(sampleWidth);
                    fourCC = "in24";
                    stsd.SetFormat(fourCC);
                    break;

                case "in24":
                    stsd.SetEndian(false);
                    stsd.SetSampleSize(sampleWidth);
                    break;

                case "23ni":
                    stsd.SetEndian(true);
                    stsd.SetSampleSize(sampleWidth);
                    fourCC = "in32";
                    stsd.SetFormat(fourCC);
                    break;

                case "in32":
                    stsd.SetEndian(false);
                    stsd.SetSampleSize(sampleWidth);
                    break;
            }

            stsd.SetSampleRate(48000);
            return stsd;
        }

        public override UInt32 GetActualMediaDuration()
        {
            // CreateStbl must have run first, since it sets stszAtom.
            if (stszAtom == null)
            {
                throw new QtErrorException("GetActualMediaDuration can't be called, bad software code");
            }
            // Turns the sample count back into frames, adding timeScale - 1 before dividing so the
            // result rounds up, then divides by timeShift. Example: 48001 samples, frameRate 25,
            // timeScale 48000 and timeShift 1 give 1248024 / 48000 = 26.
            return (UInt32)(((UInt64)stszAtom.NumberOfFrames() * frameRate + (timeScale - 1)) / timeScale / timeShift);
        }

        public override UInt32 GetFieldsPerFrame()
        {
            return idxReader.FieldsPerFrame;
        }

        public override void SetFieldsPerFrame(UInt32 fieldsPerFrame)
        {
            idxReader.FieldsPerFrame = fieldsPerFrame;
            firstFrame = idxReader.FirstFrame;
            lastFrame = idxReader.LastFrame;
        }

        public override void OutputFrame(UInt32 frameNumber, ref Int64 location)
        {
            // Maps the frame to its first 48 kHz sample, then finds the chunk holding that sample.
            UInt32 sample = (UInt32)((UInt64)frameNumber * 48000 * timeShift / frameRate);
            UInt32 chunk = stscAtom.GetChunkFromSample(sample);
            // A chunk is copied only the first time a frame lands in it, so calls must come in
            // rising frame order.
            if (currentChunk < chunk)
            {
                Int64 chunkOffset = stcoAtom.GetOffset(chunk);
                UInt32 chunkLength = stcoAtom.GetLength(chunk);
                trackStream.Seek(chunkOffset, SeekOrigin.Begin);
                Int32 bytesRead = trackStream.Read(buffer, 0, (Int32)chunkLength);
                movieStream.Seek(location, SeekOrigin.Begin);
                movieStream.Write(buffer, 0, bytesRead);
                // From here on the stco entry points at the chunk's place in the movie stream, and
                // location moves just past it.
                stcoAtom.SetOffset(chunk, location);
                location = location + stcoAtom.GetLength(chunk);
                currentChunk = chunk;
            }
        }
    }
}
