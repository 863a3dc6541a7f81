/*
 * Decodes one frame packet of compressed one-bit-per-sample audio into bytes that interleave the
 * channels, or strips the header from an uncompressed stuffing packet. For a compressed packet,
 * Decode reads in a fixed order: how each channel splits into filter and probability segments,
 * which table each segment uses, the prediction filter coefficients, the probability tables, and
 * then the arithmetic-coded payload. Each step stores its results in fields that later steps read,
 * and all steps share one BitReader, so this order must be kept. The last step predicts every
 * output bit from that channel's earlier bits and recovers the bit with an arithmetic decoder.
 */
using System;
using PureAudioPlayer.Base;

namespace PureAudioPlayer.Dsd {
    /// <summary>
    /// The channel count and frame size stay fixed for an instance, while each Decode call replaces
    /// the reader and every per-frame table.
    /// </summary>
    internal sealed class DstDecoder {
        private readonly int _channels;
        /// <summary>
        /// Bytes per channel in one frame; multiplied by 8 it gives the number of bits each channel
        /// decodes.
        /// </summary>
        private readonly int _maxFrameLength;
        /// <summary>
        /// Upper bound on how many filters or probability tables one frame may define.
        /// </summary>
        private readonly int _maxFilterTableLength;
        private BitReader _reader;
        /// <summary>
        /// Hold the predictors used to Rice-code filter coefficients and probability tables, plus
        /// the method and Rice parameter chosen per table.
        /// </summary>
        private CodedTable _filter;
        private CodedTable _ptable;

        /// <summary>
        /// Field widths in bits and length limits used while parsing the frame header.
        /// </summary>
        internal class Consts {
            public const int MaxCountFSegment = 8;
            public const int MaxCountPSegment = 4;

            /// <summary>
            /// Minimum segment lengths, in bits, for filter and probability segments.
            /// </summary>
            public const int MinFSegmentLength = 1024;
            public const int MinPSegmentLength = 32;

            public const byte SizePredCoef = 9;
            public const byte SizeCodedPredOrder = 7;
            public const byte SizeRiceMethod = 2;
            public const byte SizeRiceM = 3;

            public const int AcBits1 = 7;
            public const int AcHisBits = 6;
            /// <summary>
            /// 64, the largest probability table length and the upper index bound checked while
            /// predicting table entries.
            /// </summary>
            public const int AcHisMax = 1 << AcHisBits;
        }

        /// <summary>
        /// True when the last packet was compressed; false for a stuffing packet.
        /// </summary>
        public bool Dst {
            get { return _dst; }
            private set { _dst = value; }
        }

        public int NrOfFilters {
            get { return _nrOfFilters; }
            private set { _nrOfFilters = value; }
        }

        public int NrOfPtables {
            get { return _nrOfPtables; }
            private set { _nrOfPtables = value; }
        }

        public Segment FSeg {
            get { return _fSeg; }
            private set { _fSeg = value; }
        }

        public Segment PSeg {
            get { return _pSeg; }
            private set { _pSeg = value; }
        }

        public DstDecoder(int channels, int sampleRate44) {
            // Lets ReadArithmeticCodedData pull 64 bits per read only in a 64-bit process.
            _is64 = IntPtr.Size == 8;

            _channels = channels;
            // For example, a sampleRate44 of 64 gives 588 * 64 / 8 = 4704 bytes, or 37632 bits,
            // per channel.
            _maxFrameLength = PacketBitsPerChannel * sampleRate44 / 8;
            _maxFilterTableLength = 2 * channels;

            // Coefficient predictors indexed by the 2-bit method number: CPredOrder[m] earlier
            // values are weighted by CPredCoef[m], in eighths.
            _filter.CPredOrder = new[] {
                1,
                2,
                3,
                1
            };
            _filter.CPredCoef = new[] {
                new[] {
                    -8
                },
                new[] {
                    -16,
                    8
                },
                new[] {
                    -9,
                    -5,
                    6
                },
                new[] {
                    8
                }
            };
            // Probability-table predictors, with three methods, used the same way as the filter
            // ones.
            _ptable.CPredOrder = new[] {
                1,
                2,
                3
            };
            _ptable.CPredCoef = new[] {
                new[] {
                    -8
                },
                new[] {
                    -16,
                    8
                },
                new[] {
                    -24,
                    24,
                    -8
                }
            };
        }

        /// <summary>
        /// Each call starts a fresh BitReader over the packet, so nothing read from an earlier
        /// packet's stream carries over.
        /// </summary>
        public byte[] Decode(byte[] bytes) {
            _reader = new BitReader(bytes);

            Dst = _reader.ReadBool();

            // Stuffing Packet
            if (!Dst) {
                // For a stuffing packet the whole first byte is header: after the false flag, the
                // next bit and the following 6 bits must all be zero.
                if (_reader.ReadBool()) {
                    throw new Exception("Pls, send this file to Gardefen.");
                }

                if (_reader.ReadBits(6) != 0) {
                    throw new Exception("InvalidStuffingPattern");
                }

                // The payload is every byte after that header byte.
                var result = new byte[bytes.Length - 1];
                Array.Copy(bytes, 1, result, 0, result.Length);

                return result;
            }

            // Each parsing step reports bad data with false or an exception, and Decode turns a
            // false into an exception.
            if (!ReadSegmentData()) {
                throw new Exception("ReadSegmentData");
            }

            if (!ReadMappingData()) {
                throw new Exception("ReadMappingData");
            }

            // Passed by ref so the readers fill BestMethod and M in the instance fields.
            ReadFilterCoefSets(ref _filter);
            ReadProbabilityTables(ref _ptable);
            return DecodeArithmeticCodedData(ReadArithmeticCodedData());
        }

        /// <summary>
        /// Reads a unary prefix of zero bits ended by a one, then m low bits, then a sign bit only
        /// for nonzero values; with m = 2 the bits 0 0 1 1 0 1 give q = 2, (2 &lt;&lt; 2) | 2 = 10,
        /// then -10.
        /// </summary>
        private int RiceDecode(int m) {
            int data;
            int result = 0;
            do {
                data = _reader.ReadBit();
                result += (1 - data);
            } while (data == 0);

            result = ((result << m) | (int)_reader.ReadBits((byte)m));

            if ((result != 0) && _reader.ReadBool()) {
                result = -result;
            }

            return result;
        }

        /// <summary>
        /// Returns the number of bits needed to hold x, the smallest r with 2^r &gt; x: 4 and 5
        /// give 3, and 0 gives 0.
        /// </summary>
        private int Log2RoundUp(long x) {
            var result = 0;
            while (x >= (1 << result)) {
                ++result;
            }

            return result;
        }

        /// <summary>
        /// The reuse bit comes before the filter segmentation even though it decides whether the
        /// probability segmentation is read or copied.
        /// </summary>
        private bool ReadSegmentData() {
            var reuseSegData = _reader.ReadBool();

            if (!ReadTableSegmentData(Consts.MaxCountFSegment, Consts.MinFSegmentLength, ref _fSeg, ref _fSameSegAllCh)) {
                return false;
            }

            if (reuseSegData) {
                return CopySegmentData();
            }

            return ReadTableSegmentData(Consts.MaxCountPSegment, Consts.MinPSegmentLength, ref _pSeg, ref _pSameSegAllCh);
        }

        /// <summary>
        /// Reads the segment layout for one table kind; lengths are coded in units of Resolution
        /// bytes, and every segment except the last must be at least minSegLength bits and leave
        /// room for another of that size.
        /// </summary>
        private bool ReadTableSegmentData(int maxCountSeg, int minSegLength, ref Segment seg,
            ref bool sameSegAllCh) {
            var ch = 0;
            uint allBits = 0;
            var resolutionCoded = false;
            var ns = 0;

            seg = new Segment(_channels, maxCountSeg);

            // Remaining budget in bytes; with 4704 bytes and 1024-bit filter segments it is 4704 -
            // 128 = 4576, so the resolution takes Log2RoundUp(4576) = 13 bits.
            var bitsNrOfSegments = (uint)(_maxFrameLength - minSegLength / 8);

            sameSegAllCh = _reader.ReadBool();

            int nBits;
            if (sameSegAllCh) {
                // Each 0 bit announces one more explicit segment, and a 1 bit ends the list.
                while (!_reader.ReadBool()) {
                    if (ns >= maxCountSeg) {
                        return false;
                    }

                    if (!resolutionCoded) {
                        // The resolution is read only with the first explicit segment and then
                        // shared by every channel.
                        nBits = Log2RoundUp(bitsNrOfSegments);
                        seg.Resolution = (uint)_reader.ReadBits((byte)nBits);
                        if ((seg.Resolution == 0) || (seg.Resolution > bitsNrOfSegments)) {
                            return false;
                        }
                        resolutionCoded = true;
                    }

                    // Length fields get narrower as the remaining budget shrinks.
                    nBits = Log2RoundUp(bitsNrOfSegments / seg.Resolution);
                    seg.SegmentLen[0][ns] = (uint)_reader.ReadBits((byte)(nBits));
                    if ((seg.Resolution * 8 * seg.SegmentLen[0][ns] < minSegLength) || (seg.Resolution * 8 * seg.SegmentLen[0][ns] > _maxFrameLength * 8 - allBits - minSegLength)) {
                        return false;
                    }

                    // allBits counts bits already given out, so later segments must fit in what is
                    // left.
                    allBits += seg.Resolution * 8 * seg.SegmentLen[0][ns];
                    bitsNrOfSegments -= seg.Resolution * seg.SegmentLen[0][ns];
                    ns++;
                }

                if (ns >= maxCountSeg) {
                    return false;
                }

                // The closing segment is stored with length 0, which later means it runs to the
                // end of the frame.
                seg.NrOfSegments[0] = ns + 1;
                seg.SegmentLen[0][ns] = 0;
                ch = 1;

                // Every other channel receives a copy of channel 0's layout.
                while (ch < _channels) {
                    seg.NrOfSegments[ch] = seg.NrOfSegments[0];
                    ns = 0;
                    while (ns < seg.NrOfSegments[0]) {
                        seg.SegmentLen[ch][ns] = seg.SegmentLen[0][ns];
                        ns++;
                    }
                    ch++;
                }
            } else {
                // Per-channel layouts: a 1 bit closes the current channel and resets the segment
                // count and budgets, while the resolution stays shared.
                while (ch < _channels) {
                    if (ns >= maxCountSeg) {
                        return false;
                    }

                    if (!_reader.ReadBool()) {
                        if (!resolutionCoded) {
                            nBits = Log2RoundUp(bitsNrOfSegments);
                            seg.Resolution = (uint)_reader.ReadBits((byte)(nBits));
                            if ((seg.Resolution == 0) || (seg.Resolution > bitsNrOfSegments)) {
                                return false;
                            }
                            resolutionCoded = true;
                        }

                        nBits = Log2RoundUp(bitsNrOfSegments / seg.Resolution);
                        seg.SegmentLen[ch][ns] = (uint)_reader.ReadBits((byte)(nBits));
                        if (seg.Resolution * 8 * seg.SegmentLen[ch][ns] < minSegLength || seg.Resolution * 8 * seg.SegmentLen[ch][ns] > _maxFrameLength * 8 - allBits - minSegLength) {
                            return false;
                        }

                        allBits += seg.Resolution * 8 * seg.SegmentLen[ch][ns];
                        bitsNrOfSegments -= seg.Resolution * seg.SegmentLen[ch][ns];
                        ns++;
                    } else {
                        seg.NrOfSegments[ch] = ns + 1;
                        seg.SegmentLen[ch][ns] = 0;
                        ns = 0;
                        allBits = 0;
                        bitsNrOfSegments = (uint)(_maxFrameLength - minSegLength / 8);
                        ch++;
                    }
                }
            }

            // When no channel had more than one segment, no resolution was coded and 1 is used.
            if (!resolutionCoded) {
                seg.Resolution = 1;
            }

            return true;
        }

        /// <summary>
        /// Builds the probability segmentation from the filter one, rejecting more than
        /// MaxCountPSegment segments or any non-final segment shorter than MinPSegmentLength bits,
        /// and recomputes the same-for-all-channels flag by comparing with channel 0.
        /// </summary>
        private bool CopySegmentData() {
            PSeg = new Segment(_channels, Consts.MaxCountPSegment);

            PSeg.Resolution = FSeg.Resolution;
            _pSameSegAllCh = true;
            for (var ch = 0; ch < _channels; ch++) {
                PSeg.NrOfSegments[ch] = FSeg.NrOfSegments[ch];
                if (PSeg.NrOfSegments[ch] > Consts.MaxCountPSegment) {
                    return false;
                }

                if (PSeg.NrOfSegments[ch] != PSeg.NrOfSegments[0]) {
                    _pSameSegAllCh = false;
                }
                for (var ns = 0; ns < PSeg.NrOfSegments[ch]; ns++) {
                    PSeg.SegmentLen[ch][ns] = FSeg.SegmentLen[ch][ns];
                    if (PSeg.SegmentLen[ch][ns] != 0 && PSeg.Resolution * 8 * PSeg.SegmentLen[ch][ns] < Consts.MinPSegmentLength) {
                        return false;
                    }

                    if (PSeg.SegmentLen[ch][ns] != PSeg.SegmentLen[0][ns]) {
                        _pSameSegAllCh = false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// As with segments, the reuse bit is read first but applies only to the probability
        /// mapping; one HalfProb bit per channel follows both mappings.
        /// </summary>
        private bool ReadMappingData() {
            var reuseMapData = _reader.ReadBool();

            if (!ReadTableMappingData(_fSeg, ref _nrOfFilters, ref _fSameMapAllCh)) {
                return false;
            }

            if (reuseMapData) {
                if (!CopyMappingData()) {
                    return false;
                }
            } else if (!ReadTableMappingData(_pSeg, ref _nrOfPtables, ref _pSameMapAllCh)) {
                return false;
            }

            HalfProb = new byte[_channels];
            for (var ch = 0; ch < _channels; ch++) {
                HalfProb[ch] = _reader.ReadBit();
            }

            return true;
        }

        /// <summary>
        /// Segment 0 of channel 0 always uses table 0; each later index is coded in
        /// Log2RoundUp(tables) bits, where a value equal to tables opens a new table and a larger
        /// one is invalid.
        /// </summary>
        private bool ReadTableMappingData(Segment seg, ref int nrOfTables, ref bool sameMapAllCh) {
            uint tables = 1;
            seg.Table4Segment[0][0] = 0;

            sameMapAllCh = _reader.ReadBool();

            if (sameMapAllCh) {
                for (var ns = 1; ns < seg.NrOfSegments[0]; ns++) {
                    // For example, with tables = 1 the index takes 1 bit; reading 1 makes tables
                    // 2, so the next index takes 2 bits.
                    var nBits = Log2RoundUp(tables);
                    seg.Table4Segment[0][ns] = (uint)_reader.ReadBits((byte)nBits);

                    if (seg.Table4Segment[0][ns] == tables) {
                        tables++;
                    } else if (seg.Table4Segment[0][ns] > tables) {
                        return false;
                    }
                }

                // A shared mapping is only valid when every channel has as many segments as
                // channel 0.
                for (var ch = 1; ch < _channels; ch++) {
                    if (seg.NrOfSegments[ch] != seg.NrOfSegments[0]) {
                        return false;
                    }

                    for (var ns = 0; ns < seg.NrOfSegments[0]; ns++) {
                        seg.Table4Segment[ch][ns] = seg.Table4Segment[0][ns];
                    }
                }
            } else {
                for (var ch = 0; ch < _channels; ch++) {
                    for (var ns = 0; ns < seg.NrOfSegments[ch]; ns++) {
                        // Channel 0's first segment is skipped because it is fixed to table 0.
                        if ((ch != 0) || (ns != 0)) {
                            var nBits = Log2RoundUp(tables);
                            seg.Table4Segment[ch][ns] = (uint)_reader.ReadBits((byte)(nBits));
                            if (seg.Table4Segment[ch][ns] == tables) {
                                tables++;
                            } else if (seg.Table4Segment[ch][ns] > tables) {
                                return false;
                            }
                        }
                    }
                }
            }

            // More tables than 2 * channels is rejected.
            if (tables > _maxFilterTableLength) {
                return false;
            }

            nrOfTables = (int)tables;

            return true;
        }

        /// <summary>
        /// Copies the filter mapping to the probability segments, so both must have equal segment
        /// counts per channel, and sets the probability table count to the filter count.
        /// </summary>
        private bool CopyMappingData() {
            _pSameMapAllCh = true;
            for (var ch = 0; ch < _channels; ch++) {
                if (PSeg.NrOfSegments[ch] == FSeg.NrOfSegments[ch]) {
                    for (var ns = 0; ns < FSeg.NrOfSegments[ch]; ns++) {
                        PSeg.Table4Segment[ch][ns] = FSeg.Table4Segment[ch][ns];
                        if (PSeg.Table4Segment[ch][ns] != PSeg.Table4Segment[0][ns]) {
                            _pSameMapAllCh = false;
                        }
                    }
                } else {
                    return false;
                }
            }

            NrOfPtables = NrOfFilters;
            if (NrOfPtables > _maxFilterTableLength) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each filter, reads the order (7 bits + 1, so 1 to 128) and its coefficients, either
        /// as raw 9-bit signed values or predicted from earlier coefficients plus a Rice-coded
        /// residual.
        /// </summary>
        private void ReadFilterCoefSets(ref CodedTable cf) {
            PredOrder = new byte[NrOfFilters];
            ICoefA = new short[NrOfFilters][];
            cf.BestMethod = new int[NrOfFilters];
            cf.M = new int[NrOfFilters][];

            for (var f = 0; f < NrOfFilters; ++f) {
                PredOrder[f] = (byte)(_reader.ReadBits(Consts.SizeCodedPredOrder) + 1);
                ICoefA[f] = new short[PredOrder[f]];
                var reuseCoef = _reader.ReadBool();
                // When the flag is false, every coefficient is read raw and BestMethod is set to
                // -1.
                if (!reuseCoef) {
                    cf.BestMethod[f] = -1;
                    for (var i = 0; i < PredOrder[f]; i++) {
                        ICoefA[f][i] = (short)_reader.ReadBitsSigned(Consts.SizePredCoef);
                    }

                    continue;
                }

                var m = cf.BestMethod[f] = (int)_reader.ReadBits(Consts.SizeRiceMethod);
                // The method's own order must be below the filter order, so at least one
                // coefficient is predicted.
                if (cf.CPredOrder[m] >= PredOrder[f]) {
                    throw new Exception($"InvalidFilterCoding {cf.CPredOrder[m]} >= {PredOrder[f]}");
                }

                for (var i = 0; i < cf.CPredOrder[m]; i++) {
                    ICoefA[f][i] = (short)_reader.ReadBitsSigned(Consts.SizePredCoef);
                }

                cf.M[f] = new int[3];
                cf.M[f][m] = (int)_reader.ReadBits(Consts.SizeRiceM);

                // With method 1 and earlier coefficients 10 then 6, tmp = -16*10 + 8*6 = -112, so
                // v = rice + (112 + 3) / 8 = rice + 14; the division rounds tmp/8 to the nearest
                // value.
                for (var i = cf.CPredOrder[m]; i < PredOrder[f]; i++) {
                    var tmp = 0;
                    for (var k = 0; k < cf.CPredOrder[m]; k++) {
                        tmp += cf.CPredCoef[m][k] * ICoefA[f][i - k - 1];
                    }

                    int v;
                    if (tmp >= 0) {
                        v = RiceDecode(cf.M[f][m]) - (tmp + 4) / 8;
                    } else {
                        v = RiceDecode(cf.M[f][m]) + (-tmp + 3) / 8;
                    }

                    // Results must fit the 9-bit signed range -256 to 255 that raw coefficients
                    // have.
                    if (v < -256 || v >= 256) {
                        throw new Exception($"InvalidCoefficientRange: {v} != [{-256} : {256}>");
                    }

                    ICoefA[f][i] = (short)v;
                }
            }

            // Each channel's count equals the order of the filter used by its first segment;
            // DecodeArithmeticCodedData reads it with HalfProb.
            NrOfHalfBits = new uint[_channels];
            for (var ch = 0; ch < _channels; ch++) {
                NrOfHalfBits[ch] = PredOrder[FSeg.Table4Segment[ch][0]];
            }
        }

        /// <summary>
        /// Mirrors ReadFilterCoefSets for probability tables: lengths are 6 bits + 1 (1 to 64), and
        /// entries are 1 to 128, either raw 7-bit values + 1 or predicted.
        /// </summary>
        private void ReadProbabilityTables(ref CodedTable cp) {
            PtableLen = new byte[NrOfPtables];
            POne = new short[NrOfPtables][];
            cp.BestMethod = new int[NrOfPtables];
            cp.M = new int[NrOfPtables][];

            for (var t = 0; t < NrOfPtables; ++t) {
                PtableLen[t] = (byte)(_reader.ReadBits(Consts.AcHisBits) + 1);
                // A one-entry table reads no more bits and holds only 128.
                if (PtableLen[t] <= 1) {
                    POne[t] = new short[] {
                        128
                    };
                    cp.BestMethod[t] = -1;
                    continue;
                }

                POne[t] = new short[PtableLen[t]];

                var reuseProb = _reader.ReadBool();
                if (!reuseProb) {
                    cp.BestMethod[t] = -1;
                    for (var i = 0; i < PtableLen[t]; i++) {
                        POne[t][i] = (short)(_reader.ReadBits(Consts.AcBits1) + 1);
                    }
                    continue;
                }

                var c = cp.BestMethod[t] = (int)_reader.ReadBits(Consts.SizeRiceMethod);
                if (cp.CPredOrder[c] >= PtableLen[t]) {
                    throw new Exception($"InvalidPtableCoding {cp.CPredOrder[c]} >= {PtableLen[t]}");
                }

                for (var i = 0; i < cp.CPredOrder[c]; i++) {
                    POne[t][i] = (short)(_reader.ReadBits(Consts.AcBits1) + 1);
                }

                cp.M[t] = new int[3];
                cp.M[t][c] = (int)_reader.ReadBits(Consts.SizeRiceM);

                for (var i = cp.CPredOrder[c]; i < PtableLen[t]; i++) {
                    if (i < 0 || i > Consts.AcHisMax) {
                        throw new Exception($"InvalidPtableRange {i} [0 : {64}]");
                    }

                    var tmp = 0;
                    for (var k = 0; k < cp.CPredOrder[c]; k++) {
                        tmp += cp.CPredCoef[c][k] * POne[t][i - k - 1];
                    }

                    int v;
                    if (tmp >= 0) {
                        v = RiceDecode(cp.M[t][c]) - (tmp + 4) / 8;
                    } else {
                        v = RiceDecode(cp.M[t][c]) + (-tmp + 3) / 8;
                    }

                    // Predicted entries must fall in the same 1 to 128 range as raw ones.
                    if (v < 1 || v > 128) {
                        throw new Exception($"InvalidPtableRange {v} [1 : {128}]");
                    }

                    POne[t][i] = (short)v;
                }
            }
        }

        /// <summary>
        /// Unpacks every remaining bit of the stream into its own byte of the result, so result[i]
        /// is bit i of the coded data.
        /// </summary>
        private unsafe byte[] ReadArithmeticCodedData() {
            var result = new byte[_reader.Length - _reader.Position];
            fixed (byte* pp = result) {
                var p = (int*)pp;
                // Each entry is one int, so looking up one 4-bit group writes four result bytes at
                // once.
                var mLookup = stackalloc byte[16 * 4];

                ((int*)mLookup)[0] = 0x00000000;
                ((int*)mLookup)[1] = 0x01000000;
                ((int*)mLookup)[2] = 0x00010000;
                ((int*)mLookup)[3] = 0x01010000;
                ((int*)mLookup)[4] = 0x00000100;
                ((int*)mLookup)[5] = 0x01000100;
                ((int*)mLookup)[6] = 0x00010100;
                ((int*)mLookup)[7] = 0x01010100;
                ((int*)mLookup)[8] = 0x00000001;
                ((int*)mLookup)[9] = 0x01000001;
                ((int*)mLookup)[10] = 0x00010001;
                ((int*)mLookup)[11] = 0x01010001;
                ((int*)mLookup)[12] = 0x00000101;
                ((int*)mLookup)[13] = 0x01000101;
                ((int*)mLookup)[14] = 0x00010101;
                ((int*)mLookup)[15] = 0x01010101;

                var m = (int*)mLookup;

                var i = 0;

                // The widest reads run while at least that many bits remain, and narrower loops
                // take what is left.
                if (_is64) {
                    while (i < result.Length - 64 + 1) {
                        var b = _reader.ReadU64();
                        p[0] = m[(b >> 60) & 0xF];
                        p[1] = m[(b >> 56) & 0xF];
                        p[2] = m[(b >> 52) & 0xF];
                        p[3] = m[(b >> 48) & 0xF];
                        p[4] = m[(b >> 44) & 0xF];
                        p[5] = m[(b >> 40) & 0xF];
                        p[6] = m[(b >> 36) & 0xF];
                        p[7] = m[(b >> 32) & 0xF];
                        p[8] = m[(b >> 28) & 0xF];
                        p[9] = m[(b >> 24) & 0xF];
                        p[10] = m[(b >> 20) & 0xF];
                        p[11] = m[(b >> 16) & 0xF];
                        p[12] = m[(b >> 12) & 0xF];
                        p[13] = m[(b >> 8) & 0xF];
                        p[14] = m[(b >> 4) & 0xF];
                        p[15] = m[b & 0xF];
                        i += 64;
                        p += 16;
                    }
                }

                while (i < result.Length - 32 + 1) {
                    var b = _reader.ReadU32();
                    p[0] = m[(b >> 28) & 0xF];
                    p[1] = m[(b >> 24) & 0xF];
                    p[2] = m[(b >> 20) & 0xF];
                    p[3] = m[(b >> 16) & 0xF];
                    p[4] = m[(b >> 12) & 0xF];
                    p[5] = m[(b >> 8) & 0xF];
                    p[6] = m[(b >> 4) & 0xF];
                    p[7] = m[b & 0xF];
                    i += 32;
                    p += 8;
                }

                while (i < result.Length - 16 + 1) {
                    var b = _reader.ReadU16();
                    p[0] = m[(b >> 12) & 0xF];
                    p[1] = m[(b >> 8) & 0xF];
                    p[2] = m[(b >> 4) & 0xF];
                    p[3] = m[b & 0xF];
                    i += 16;
                    p += 4;
                }

                while (i < result.Length - 8 + 1) {
                    var b = _reader.ReadU8();
                    p[0] = m[(b >> 4) & 0xF];
                    p[1] = m[b & 0xF];
                    i += 8;
                    p += 2;
                }

                // Fewer than 8 remaining bits are read one at a time.
                for (; i < result.Length; i++) {
                    result[i] = _reader.ReadBit();
                }
            }

            // The first coded bit must be zero; DecodeArithmeticCodedData starts reading at bit 1.
            if ((result.Length > 0) && (result[0] != 0)) {
                throw new Exception("Invalid Arithmetic Coded Data");
            }

            return result;
        }

        /// <summary>
        /// Expands a segmentation into a per-bit table index for each channel; a segment spans
        /// Resolution * 8 * SegmentLen bits, and the last one runs to bits, so lengths [200, 0] at
        /// resolution 1 map bits 0 to 1599 to the first segment's table and the rest to the
        /// second's.
        /// </summary>
        private byte[][] Table4Bit(Segment seg, int bits) {
            var table = new byte[_channels][];
            for (var ch = 0; ch < _channels; ch++) {
                table[ch] = new byte[bits];
                for (int ns = 0, start = 0; ns < seg.NrOfSegments[ch]; ns++) {
                    var end = ns == seg.NrOfSegments[ch] - 1 ? bits : start + (int)(seg.Resolution * 8 * seg.SegmentLen[ch][ns]);
                    Array.Fill(table[ch], (byte)seg.Table4Segment[ch][ns], start, end - start);
                    start = end;
                }
            }
            return table;
        }

        // ISO/IEC 14496-3 10.11: arithmetic decoding of the residual, the FIR prediction of each bit
        private byte[] DecodeArithmeticCodedData(byte[] data) {
            // The result holds _maxFrameLength bytes per channel, laid out byte by byte with
            // channels interleaved.
            var bits = _maxFrameLength * 8;
            var result = new byte[_maxFrameLength * _channels];
            var filter4Bit = Table4Bit(FSeg, bits);
            var ptable4Bit = Table4Bit(PSeg, bits);

            // Precomputes each filter as 16 groups of 8 taps, with the sum for each of the 256
            // possible history bytes, so prediction needs one lookup per 8 taps.
            var filters = new short[NrOfFilters][];
            for (var f = 0; f < NrOfFilters; f++) {
                filters[f] = new short[16 * 256];
                for (var j = 0; j < 16; j++) {
                    // Taps past the filter order count as zero, and a group wholly past it
                    // contributes 0.
                    var n = Math.Clamp(PredOrder[f] - j * 8, 0, 8);
                    for (var k = 0; k < 256; k++) {
                        var v = 0;
                        for (var l = 0; l < n; l++) {
                            // A history bit of 1 adds the coefficient and a 0 subtracts it; bit l
                            // of group j uses coefficient j*8+l.
                            v += (((k >> l) & 1) * 2 - 1) * ICoefA[f][j * 8 + l];
                        }
                        filters[f][j * 256 + k] = (short)v;
                    }
                }
            }

            // a is the 12-bit range and c the code value, filled from data bits 1 to 12; bits past
            // the end of data read as zero.
            uint a = 4095, c = 0;
            var pos = 1;
            for (; pos <= 12; pos++) {
                c = (c << 1) | (pos < data.Length ? data[pos] : 0u);
            }

            // Decodes one binary symbol with probability weight p from 1 to 128: it returns 1 and
            // keeps the lower a - q when c < a - q, otherwise 0 and the upper q, then doubles a
            // until it is at least 2048, shifting in the next data bit.
            int Residual(int p) {
                // The first factor is a/256 rounded; for a = 4095 it is 15 | 1 = 15, so p = 128
                // gives q = 1920.
                var q = ((a >> 8) | ((a >> 7) & 1)) * (uint)p;
                var e = c < a - q ? 1 : 0;
                if (e == 1) {
                    a -= q;
                } else {
                    c -= a - q;
                    a = q;
                }
                for (; a < 2048; pos++) {
                    a <<= 1;
                    c = (c << 1) | (pos < data.Length ? data[pos] : 0u);
                }
                return e;
            }

            // The low 7 bits of filter 0's first coefficient, in reversed bit order plus 1, serve
            // as the weight for one symbol whose value is dropped; only its change to a, c and pos
            // carries on.
            var x = ICoefA[0][0] & 127;
            var reversed = 0;
            for (var i = 0; i < 7; i++) {
                reversed |= ((x >> i) & 1) << (6 - i);
            }
            Residual(reversed + 1);

            // lo and hi form a 128-bit history per channel with the newest bit lowest, starting as
            // alternating ones and zeros.
            var lo = new ulong[_channels];
            var hi = new ulong[_channels];
            Array.Fill(lo, 0xAAAAAAAAAAAAAAAAul);
            Array.Fill(hi, 0xAAAAAAAAAAAAAAAAul);

            // Bits are decoded in time order, with all channels handled at each bit index.
            for (var i = 0; i < bits; i++) {
                for (var ch = 0; ch < _channels; ch++) {
                    var f = filter4Bit[ch][i];
                    var table = filters[f];
                    var sum = 0;
                    // Only the (order + 7) / 8 groups that hold taps are summed, and bytes 8 to 15
                    // come from hi.
                    for (int j = 0, end = (PredOrder[f] + 7) >> 3; j < end; j++) {
                        sum += table[j * 256 + (byte)(j < 8 ? lo[ch] >> (j * 8) : hi[ch] >> (j * 8 - 64))];
                    }
                    var predict = (short)sum;

                    // While HalfProb is set and the bit index is below NrOfHalfBits, the weight
                    // stays at 128; otherwise |predict| / 8 picks a table entry, capped at the
                    // last one.
                    int p = 128;
                    if (HalfProb[ch] == 0 || i >= NrOfHalfBits[ch]) {
                        var t = ptable4Bit[ch][i];
                        p = POne[t][Math.Min(Math.Abs((int)predict) >> 3, PtableLen[t] - 1)];
                    }

                    // The bit is the sign of predict flipped by the decoded residual; for predict
                    // = -40 the sign bit is 1, so a residual of 0 gives bit 1, and its table entry
                    // is index 40 >> 3 = 5.
                    var bit = ((predict >> 15) ^ Residual(p)) & 1;
                    // Bits fill each byte from the top, so with 2 channels bit 9 of channel 1 goes
                    // to byte 1 * 2 + 1 = 3 at bit position 6.
                    result[(i >> 3) * _channels + ch] |= (byte)(bit << (7 - (i & 7)));
                    // Shifts the 128-bit history left and enters the new bit as the newest.
                    hi[ch] = (hi[ch] << 1) | (lo[ch] >> 63);
                    lo[ch] = (lo[ch] << 1) | (uint)bit;
                }
            }

            return result;
        }

        /// <summary>
        /// Bits per channel per frame at the base rate; the constructor scales this by
        /// sampleRate44.
        /// </summary>
        public const int PacketBitsPerChannel = 588;

        private bool _dst;
        private Segment _fSeg;
        private Segment _pSeg;

        /// <summary>
        /// Record whether the last frame used one segmentation or mapping for all channels.
        /// </summary>
        private bool _fSameSegAllCh;
        private bool _pSameSegAllCh;
        private bool _fSameMapAllCh;
        private bool _pSameMapAllCh;

        private int _nrOfFilters = 0;
        private int _nrOfPtables = 0;

        private readonly bool _is64;

        /// <summary>
        /// Per-frame decoded parameters, indexed by filter, table or channel, and rebuilt by each
        /// compressed Decode.
        /// </summary>
        public byte[] PredOrder;
        public byte[] PtableLen;
        public byte[] HalfProb;
        public uint[] NrOfHalfBits;

        public short[][] ICoefA;
        public short[][] POne;

        /// <summary>
        /// Segment layout for one table kind: per channel, the segment count, each length in
        /// Resolution-byte units and its table index, with arrays sized to the segment maximum.
        /// </summary>
        public class Segment {
            public uint Resolution;
            public uint[][] SegmentLen;
            public int[] NrOfSegments;
            public uint[][] Table4Segment;

            public Segment(int channels, int segments) {
                NrOfSegments = new int[channels];
                SegmentLen = new uint[channels][];
                Table4Segment = new uint[channels][];

                for (var ch = 0; ch < channels; ++ch) {
                    SegmentLen[ch] = new uint[segments];
                    Table4Segment[ch] = new uint[segments];
                }
            }
        }

        /// <summary>
        /// One entry per coding method in CPredOrder and CPredCoef, and one per table in BestMethod
        /// (-1 when stored raw) and M (the Rice parameter in the chosen method's slot).
        /// </summary>
        private struct CodedTable {
            public int[] CPredOrder;
            public int[][] CPredCoef;
            public int[] BestMethod;
            public int[][] M;
        }
    }
}
