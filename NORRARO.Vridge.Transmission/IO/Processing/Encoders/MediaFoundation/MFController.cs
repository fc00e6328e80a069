/*
 * Chooses a Media Foundation video encoder transform for the configured codec and encoder
 * preference, activates it, and sets its input and output media types, all inside the constructor.
 * The constructor starts Media Foundation, then PickMFT enumerates encoder activators, keeps one
 * per friendly name, sorts them into vendor and codec slots by name substrings, and activates the
 * one the settings call for. PickMFT stores the transform in the mft field, and ConfigureStreams
 * then reads that field to set the output type first and the NV12 input type second. Callers get
 * the ready transform through MFT, the input stream ID through InIdentifier, and whether the
 * software encoder was picked through IsSoftware.
 */
namespace NORRARO.Vridge.Transmission.IO.Processing.Encoders.MediaFoundation
{
    using global::MediaFoundation;
    using global::MediaFoundation.Misc;
    using global::MediaFoundation.Transform;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows.Forms;
    using NORRARO.Vridge.SharedUtils;
    using NORRARO.Vridge.SharedUtils.Settings;
    using NORRARO.Vridge.SharedUtils.Settings.Enums;
    using NORRARO.Vridge.Transmission.Diagnostic;
    using NORRARO.Vridge.Transmission.Model.External;

    internal class MFController
    {
        private const bool ShouldListFormats = true;
        /// <summary>
        /// Holds the activated transform; it is null until PickMFT succeeds, and ConfigureStreams
        /// refuses to run without it.
        /// </summary>
        private IMFTransform mft;

        /// <summary>
        /// Construction either returns a fully configured transform or ends in an exception or a
        /// process exit, because stream setup runs only after picking succeeds.
        /// </summary>
        public MFController(VridgeSettings settings)
        {
            // Media Foundation is started before any enumeration or activation, since PickMFT and
            // ConfigureStreams both call into it.
            Helpers.ThrowOnHResultError(() => MFExtern.MFStartup(0x20070, 0));

            try
            {
                this.PickMFT(settings);
            }
            catch (Exception ex)
            {
                SharedLogger.Error("MFT init failed: " + ex);
                // Only these result codes, or messages containing either text (compared in upper
                // case), lead to the help dialog and process exit; any other picking failure is
                // rethrown.
                if (ex.HResult == unchecked((int)0xc00d715c) ||
                    ex.HResult == unchecked((int)0x8007000e) ||
                     ex.Message.ToUpper().Contains("Not enough storage".ToUpper()) ||
                     ex.Message.ToUpper().Contains("Signature verification could".ToUpper()))
                {
                    if (MessageBox.Show("You might need to reinstall video card driver or disable Hyper-V. Do you want to open troubleshooting page for this problem with instructions?", "AMD driver error", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        try
                        {
                            Process.Start("https://support.example/hc/en-us/articles/207498139");
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("Could not open default web browser - go to URL below manually \n\nhttps://support.example/hc/en-us/articles/207498139");
                        }
                    }
                    // Environment.Exit ends the process here, so the rethrow below is reached only
                    // for errors that do not match the test above.
                    Environment.Exit(-7534);
                }
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }

            this.ConfigureStreams(settings);
        }
        /// <summary>
        /// First input stream ID reported by the transform, filled by ConfigureStreams and used as
        /// the stream for SetInputType.
        /// </summary>
        public int InIdentifier { get; private set; }

        /// <summary>
        /// True only when the picked activator is the same object as the matched software H.264
        /// entry; PickMFT also uses it to choose the attribute settings.
        /// </summary>
        public bool IsSoftware { get; private set; }

        public IMFTransform MFT
        {
            get { return this.mft; }
        }

        /// <summary>
        /// Reads the first input and output stream IDs, builds the compressed output type and the
        /// NV12 input type with the same aligned size and frame rate, and applies them in that
        /// order.
        /// </summary>
        private void ConfigureStreams(VridgeSettings settings)
        {
            SharedLogger.Debug("Configuring MFT streams.");
            if (this.mft == null)
            {
                throw new InvalidOperationException();
            }

            MFInt inCount = new MFInt();
            MFInt outCount = new MFInt();
            this.mft.GetStreamCount(inCount, outCount);

            int[] streamIdentifiersIn = new int[inCount.ToInt32()];
            int[] streamIdentifiersOut = new int[outCount.ToInt32()];
            this.mft.GetStreamIDs(inCount.ToInt32(), streamIdentifiersIn, outCount.ToInt32(), streamIdentifiersOut);
            // First() throws if the transform reports no input streams; the line after it does the
            // same for output streams.
            this.InIdentifier = streamIdentifiersIn.First();
            int outIdentifier = streamIdentifiersOut.First();

            // The profile and the resolution come from VridgeSettings.Current, not from the
            // settings parameter that supplies bitrate, FPS and codec.
            var profile = VridgeSettings.Current.CodecProfile;
            // Only 100 and 77 pass unchanged; any other value, 66 for example, is logged and
            // replaced with 77.
            if (profile != 100 && profile != 77)
            {
                Logger.Warn("Incorrect profile, defaulting to 77.");
                profile = 77;
            }

            var resolution = VridgeSettings.Current.ResolutionAligned;

            IMFMediaType typeOut = null;

            Helpers.ThrowOnHResultError(() => MFExtern.MFCreateMediaType(out typeOut));

            Helpers.ThrowOnHResultError(() => typeOut.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video));

            // Megabits are scaled by 1024 * 1024, so 10 Mbps becomes 10,485,760 bits per second.
            Helpers.ThrowOnHResultError(() => typeOut.SetUINT32(MFAttributesClsid.MF_MT_AVG_BITRATE, settings.BitrateMbps * 1024 * 1024));
            Helpers.ThrowOnHResultError(() => typeOut.SetUINT32(MFAttributesClsid.MF_MT_INTERLACE_MODE, 2));

            Helpers.ThrowOnHResultError(() => MFExtern.MFSetAttributeSize(typeOut, MFAttributesClsid.MF_MT_FRAME_SIZE, resolution.Width, resolution.Height));
            // The frame rate is set as the ratio FPS/1, so 90 FPS is stored as 90:1; the pixel
            // aspect ratio 1:1 means square pixels.
            Helpers.ThrowOnHResultError(() => MFExtern.MFSetAttributeRatio(typeOut, MFAttributesClsid.MF_MT_FRAME_RATE, settings.FPS, 1));
            Helpers.ThrowOnHResultError(() => MFExtern.MFSetAttributeRatio(typeOut, MFAttributesClsid.MF_MT_PIXEL_ASPECT_RATIO, 1, 1));

            // Only the H.264 branch sets the profile value; an HEVC output type carries no profile
            // attribute.
            if (settings.Codec == EncoderCodec.HEVC)
            {
                Helpers.ThrowOnHResultError(() => typeOut.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.HEVC));
            }
            else
            {
                Helpers.ThrowOnHResultError(() => typeOut.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.H264));
                Helpers.ThrowOnHResultError(() => typeOut.SetUINT32(MFAttributesClsid.MF_MT_MPEG2_PROFILE, profile));
            }

            // The output type is applied before the input type is built, and the listing call runs
            // between them, so the log shows the inputs the transform offers once the output
            // format is fixed.
            Helpers.ThrowOnHResultError(() => this.mft.SetOutputType(outIdentifier, typeOut, 0));
            this.ListAvailableInputTypes();

            IMFMediaType typeIn = null;
            Helpers.ThrowOnHResultError(() => MFExtern.MFCreateMediaType(out typeIn));
            Helpers.ThrowOnHResultError(() => typeIn.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video));
            Helpers.ThrowOnHResultError(() => typeIn.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.NV12));
            Helpers.ThrowOnHResultError(() => MFExtern.MFSetAttributeSize(typeIn, MFAttributesClsid.MF_MT_FRAME_SIZE, resolution.Width, resolution.Height));
            Helpers.ThrowOnHResultError(() => MFExtern.MFSetAttributeRatio(typeIn, MFAttributesClsid.MF_MT_FRAME_RATE, settings.FPS, 1));
            Helpers.ThrowOnHResultError(() => MFExtern.MFSetAttributeRatio(typeIn, MFAttributesClsid.MF_MT_PIXEL_ASPECT_RATIO, 1, 1));
            Helpers.ThrowOnHResultError(() => typeIn.SetUINT32(MFAttributesClsid.MF_MT_INTERLACE_MODE, 2));
            // The input uses the stream ID read above, and its size and rate match the output
            // type.
            Helpers.ThrowOnHResultError(() => this.mft.SetInputType(this.InIdentifier, typeIn, 0));

            this.mft.GetInputStreamInfo(0, out var mftInputStreamInfo);
            this.mft.GetOutputStreamInfo(0, out var mftOutputStreamInfo);
        }

        /// <summary>
        /// Only encoders whose output subtype is the configured codec are enumerated, and the
        /// activator picked depends on PrefEncoder, on which vendor names are present, and
        /// sometimes on the GPU description from hardware info.
        /// </summary>
        private void PickMFT(VridgeSettings settings)
        {
            var infoIn = new MFTRegisterTypeInfo()
            {
                guidMajorType = MFMediaType.Video,
                guidSubtype = settings.Codec == EncoderCodec.H264 ? MFMediaType.H264 : MFMediaType.HEVC
            };

            IMFActivate[] mfts;
            // The input-type filter is null and infoIn is passed as the output filter, so the list
            // contains every encoder category entry that produces the chosen codec.
            MFExtern.MFTEnumEx(MFTransformCategory.MFT_CATEGORY_VIDEO_ENCODER, MFT_EnumFlag.All, null, infoIn, out mfts, out int count);

            if (count == 0)
            {
                MessageBox.Show($"No encoder was found on this system. It's usually caused by running unsupported operating system (Windows 7?). If you meet system requirements, please send error in the next window.\n\nvendor.example/vridge/requirements");
                throw new NotSupportedException("Encoders were not found.");
            }

            // This starting value is always replaced, because every branch of the switch below
            // either assigns pickedMFT or throws.
            var pickedMFT = mfts[0];

            var dedupMFTs = new Dictionary<string, IMFActivate>();
            // When two activators share a friendly name, the first one in enumeration order is
            // kept and each later one is logged and skipped.
            foreach (IMFActivate mft in mfts)
            {
                mft.GetAllocatedString(MFAttributesClsid.MFT_FRIENDLY_NAME_Attribute, out string friendlyName, out _);
                if (!dedupMFTs.ContainsKey(friendlyName))
                {
                    dedupMFTs.Add(friendlyName, mft);
                }
                else
                {
                    Logger.Warn("Skipping duplicate GPU encoder: " + friendlyName);
                }
            }

            // Each slot takes the first name matching its substrings; when nothing matches,
            // FirstOrDefault returns a default pair whose Value is null. The first two slots tell
            // H.264 from HEVC by the text "HEVC", while the other vendor slots use "265".
            var h264NvidiaMFT = dedupMFTs.FirstOrDefault(x => (x.Key.ToUpper().Contains("NV") && !x.Key.ToUpper().Contains("HEVC"))).Value;
            var hevcNvidiaMFT = dedupMFTs.FirstOrDefault(x => (x.Key.ToUpper().Contains("NV") && x.Key.ToUpper().Contains("HEVC"))).Value;

            var h264AmdMFT = dedupMFTs.FirstOrDefault(x => (x.Key.ToUpper().Contains("AMD") && !x.Key.ToUpper().Contains("265"))).Value;
            var hevcAmdMFT = dedupMFTs.FirstOrDefault(x => (x.Key.ToUpper().Contains("AMD") && x.Key.ToUpper().Contains("265"))).Value;

            var h264IntelMFT = dedupMFTs.FirstOrDefault(x => (x.Key.ToUpper().Contains("INTEL") && !x.Key.ToUpper().Contains("265"))).Value;
            var hevcIntelMFT = dedupMFTs.FirstOrDefault(x => (x.Key.ToUpper().Contains("INTEL") && x.Key.ToUpper().Contains("265"))).Value;

            // The software slot matches by a fixed name fragment, and IsSoftware is later set by
            // reference comparison against this entry.
            var h264SoftMFT = dedupMFTs.FirstOrDefault(x => x.Key.ToUpper().Contains("H264 ENCODER MFT")).Value;

            var hasNvidia = h264NvidiaMFT != null || hevcNvidiaMFT != null;
            var hasAmd = hevcAmdMFT != null || h264AmdMFT != null;

            Logger.Info($"User choice is: {settings.Codec} by {settings.PrefEncoder}");
            // HEVC is allowed only with the MFAnyGPU or MFQuickSync preference; HEVC with
            // MFSoftware, for example, throws here before any activator is chosen.
            if (settings.Codec == EncoderCodec.HEVC && settings.PrefEncoder != EncoderType.MFAnyGPU && settings.PrefEncoder != EncoderType.MFQuickSync)
            {
                throw new NotSupportedException("HEVC currently works only with Media Foundation / Quick Sync encoders.");
            }

            switch (settings.PrefEncoder)
            {
                case EncoderType.MFQuickSync:
                    {
                        Logger.Info("Selecting Intel Quick Sync");
                        pickedMFT = ChooseBetween264And265(h264IntelMFT, hevcIntelMFT, settings);
                        break;
                    }
                case EncoderType.MFSoftware:
                    {
                        Logger.Info("Selecting software encoder.");
                        pickedMFT = h264SoftMFT;
                        break;
                    }
                // Every other preference, MFAnyGPU included, uses only the first two vendor slots
                // and the software fallback; the "INTEL" slots are read only by the MFQuickSync
                // case.
                default:
                    {
                        // When both vendors' encoders are present, the GPU description decides.
                        // Its "AMD"/"RADEON" test runs first, so a description containing both
                        // vendors' names selects the "AMD" slots.
                        if (hasNvidia && hasAmd)
                        {
                            Logger.Info("Two conflicting MFTs found. Possibly recent GPU upgrade. Querying hardware information.");
                            var gpu = HardwareInfo.LoadGPUData().ToUpper();

                            if (gpu.Contains("AMD") || gpu.Contains("RADEON"))
                            {
                                pickedMFT = ChooseBetween264And265(h264AmdMFT, hevcAmdMFT, settings);
                                Logger.Info("Selecting AMD because: " + gpu);
                            }
                            else if (gpu.Contains("NVIDIA") || gpu.Contains("GEFORCE"))
                            {
                                pickedMFT = ChooseBetween264And265(h264NvidiaMFT, hevcNvidiaMFT, settings);
                                Logger.Info("Selecting NVidia because: " + gpu);
                            }
                            else
                            {
                                Logger.Info("GPU not recognized: " + gpu);
                                throw new InvalidOperationException("HW encoder conflict could not be resolved.");
                            }
                        }
                        else if (hasAmd)
                        {
                            pickedMFT = ChooseBetween264And265(h264AmdMFT, hevcAmdMFT, settings);
                            Logger.Info("Selecting AMD MFT");
                        }
                        else if (hasNvidia)
                        {
                            pickedMFT = ChooseBetween264And265(h264NvidiaMFT, hevcNvidiaMFT, settings);
                            Logger.Info("Selecting NVidia MFT");
                        }
                        else if (settings.Codec == EncoderCodec.H264)
                        {
                            pickedMFT = h264SoftMFT;
                            Logger.Info("Falling back to software encoder.");
                        }
                        else
                        {
                            MessageBox.Show("Couldn't find compatible codec. The safest combo is H264 codec and software encoder.");
                            throw new NotSupportedException("Couldn't find compatible codec. The safest combo is H264 codec and software encoder.");
                        }

                        break;
                    }
            }

            this.IsSoftware = (pickedMFT == h264SoftMFT);

            object mftToCreateObj = null;

            SharedLogger.Debug("Creating MFT.");
            // The activator is asked for the IMFTransform interface by its GUID; a null result
            // with a success code is caught by the check below.
            Helpers.ThrowOnHResultError(() => pickedMFT.ActivateObject(typeof(IMFTransform).GUID, out mftToCreateObj));
            SharedLogger.Debug("Created MFT.");

            if (mftToCreateObj == null)
            {
                Logger.Info("MFT failed to activate.");
                throw new System.NullReferenceException("MFT failed to activate.");
            }

            this.mft = (IMFTransform)mftToCreateObj;

            SharedLogger.Debug("Getting MFT attributes.");
            IMFAttributes attributes = null;
            Helpers.ThrowOnHResultError(() => this.mft.GetAttributes(out attributes), "MFTGetAttributesFailed");

            SharedLogger.Debug("Enabling low latency mode.");
            // Hardware transforms get MF_LOW_LATENCY set to 0 and MF_TRANSFORM_ASYNC_UNLOCK set to
            // 1, which unlocks an asynchronous transform for use. The software transform gets only
            // MF_LOW_LATENCY set to 1.
            if (!this.IsSoftware)
            {
                Helpers.ThrowOnHResultError(() => attributes.SetUINT32(MFAttributesClsid.MF_LOW_LATENCY, 0), "LowLatencyFailed");
                Helpers.ThrowOnHResultError(() => attributes.SetUINT32(MFAttributesClsid.MF_TRANSFORM_ASYNC_UNLOCK, 1), "CantAsyncUnlock");
            }
            else
            {
                Helpers.ThrowOnHResultError(() => attributes.SetUINT32(MFAttributesClsid.MF_LOW_LATENCY, 1), "LowLatencyFailed");
            }

            // Picking fails unless the transform also implements ICodecAPI.
            if (!(this.mft is ICodecAPI))
            {
                throw new InvalidOperationException("Codec API not found on MFT.");
            }

            SharedLogger.Debug("Configuring rate control.");
            // The rate control mode is written through the transform's attribute store, not
            // through ICodecAPI.
            Helpers.ThrowOnHResultError(() => attributes.SetUINT32(MFExternExtended.CODECAPI_AVEncCommonRateControlMode, 0)); // cbr
            SharedLogger.Info("MFT is loaded.");
        }

        /// <summary>
        /// Returns the slot matching settings.Codec, or throws NotSupportedException naming the
        /// preference and codec. For example, H264 with only the HEVC slot filled throws.
        /// </summary>
        private IMFActivate ChooseBetween264And265(IMFActivate h264Instance, IMFActivate h265Instance, VridgeSettings settings)
        {
            if (settings.Codec == EncoderCodec.HEVC)
            {
                if (h265Instance != null)
                {
                    return h265Instance;
                }
                else
                {
                    throw new NotSupportedException($"Couldn't create encoder {settings.PrefEncoder} with codec {settings.Codec}");
                }
            }
            else
            {
                if (h264Instance != null)
                {
                    return h264Instance;
                }
                else
                {
                    throw new NotSupportedException($"Couldn't create encoder {settings.PrefEncoder} with codec {settings.Codec}");
                }
            }
        }

        /// <summary>
        /// Reads stream 0 directly rather than InIdentifier, and logs each offered type's major
        /// type and subtype GUIDs until the call stops returning 0.
        /// </summary>
        private void ListAvailableInputTypes()
        {
            Logger.Info("Listing input types.");
            int typeIndex = 0;
            // Any nonzero result ends the loop, including the one returned once the index passes
            // the last offered type, so a transform that offers no types logs only the start and
            // end lines.
            while (this.mft.GetInputAvailableType(0, typeIndex, out var outType) == 0)
            {
                Logger.Info("Accepted input:");
                outType.GetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, out var majorType);
                Logger.Info("Major: " + majorType.ToString());
                outType.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out var minorType);
                Logger.Info("Minor: " + minorType.ToString());

                typeIndex++;
            }

            Logger.Info("No more types.");
        }

        /// <summary>
        /// Works like the input listing but on output types, and takes the transform as a parameter
        /// instead of reading the field.
        /// </summary>
        private static void ListAvailableOutputTypes(IMFTransform mft)
        {
            int typeIndex = 0;
            while (mft.GetOutputAvailableType(0, typeIndex, out var outType) == 0)
            {
                Logger.Info("Available output:");
                outType.GetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, out var majorType);
                Logger.Info("Major: " + majorType.ToString());
                outType.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out var minorType);
                Logger.Info("Minor: " + minorType.ToString());

                typeIndex++;
            }

            Logger.Info("No more types.");
        }
    }
}
