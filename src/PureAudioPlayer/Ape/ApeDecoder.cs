using System;
using System.Runtime.CompilerServices;

namespace PureAudioPlayer.Ape
{
	/// <summary>
	/// Data decoder for APE.
	/// </summary>
	internal class ApeDecoder : IDisposable
	{
		#region Constants

		/// <summary>
		/// Channel based
		/// </summary>
		internal enum ChannelType
		{
			/// <summary>
			/// Mono and Left share the value 1.
			/// </summary>
			Mono = 1,
			Left = 1,
			Right = 2,
			PseudoStereo = 4
		}

		/// <summary>
		/// Compression level type based.
		/// </summary>
		internal enum CompressionLevel
		{
			/// <summary>
			/// 1 stage of prediction	
			/// </summary>
			Fast = 1000,
			/// <summary>
			/// 2 stages of prediction 1 adaptive FIR, 1 NNFilter
			/// </summary>
			Normal = 2000,
			/// <summary>
			/// 3 stages of prediction 2 Adaptive FIRs, 1 NNFilter
			/// </summary>
			High = 3000,
			/// <summary>
			/// 3-5 stages of prediction 2 Adaptive FIRs, 2 NNFilter
			/// </summary>
			ExtraHigh = 4000,
			/// <summary>
			/// 5 Stages
			/// </summary>
			Insane = 5000
		}

		#endregion

		#region Readonly fields.

		/// <summary>
		/// Count of channels.
		/// </summary>
		private readonly int _channels;

		/// <summary>
		/// Size of sample.
		/// </summary>
		private readonly int _blockAlign;

		/// <summary>
		/// Bits per sample.
		/// </summary>
		private readonly ushort _bits;

		/// <summary>
		/// Is float data?
		/// </summary>
		private readonly bool _floating;

		/// <summary>
		/// Comression level.
		/// </summary>
		private readonly CompressionLevel _compressionLevel;

		/// <summary>
		/// APE-version.
		/// </summary>
		private readonly ushort _version;

		#endregion

		#region Decompress - Data sets for the "Decompress" function
		/// <summary>
		/// Initialized flag.
		/// </summary>
		private bool _initialized;

		/// <summary>
		/// Predictors.
		/// </summary>
		private IPredictorDecompress[] _aryPredictor;

		/// <summary>
		/// UnBitArray states.
		/// </summary>
		private ApeUnBitArray.State[] _aryBitArrayStates;

		/// <summary>
		/// Bit Array.
		/// </summary>
		private ApeUnBitArray _spUnBitArray;

		#endregion

		#region Buffer fields

		/// <summary>
		/// Decode in interim mode.
		/// </summary>
		private bool _interimMode;

		/// <summary>
		/// Block buffer.
		/// </summary>
		private byte[] _buffer;

		/// <summary>
		/// CRC.
		/// </summary>
		private uint _CRC;

		/// <summary>
		/// Stored CRC.
		/// </summary>
		private uint _storedCRC;

		/// <summary>
		/// Special codes.
		/// </summary>
		private uint _specialCodes;

		/// <summary>
		/// Last X value.
		/// </summary>
		private int _lastX;

		/// <summary>
		/// Total blocks in buffer.
		/// </summary>
		private uint _totalBlocks;

		/// <summary>
		/// Current block in buffer.
		/// </summary>
		private uint _currentBlock;

		/// <summary>
		/// Skipped blocks in buffer.
		/// </summary>
		private int _skipBlocks;

		#endregion

		/// <summary>
		/// Constructor (in fact, initialize data).
		/// </summary>
		/// <param name="bits">Bits per sample.</param>
		/// <param name="channels">Count of channels.</param>
		/// <param name="blockAlign">Bytes in one sample (block).</param>
		/// <param name="floating">Is float APE?</param>
		/// <param name="compressionLevel">Level of compression.</param>
		/// <param name="version">Version of APE.</param>
		public ApeDecoder(ushort bits, int channels, int blockAlign, bool floating, CompressionLevel compressionLevel, ushort version)
		{
			if (version < 3950)
			{
				throw new Exception(string.Format("Legacy version '{0}' doesn't supported.", version));
			}

			// Each block must hold one whole-byte sample per channel, with bits rounded up to
			// bytes: 24 bits on 2 channels needs at least 6. The long cast keeps the product from
			// overflowing int.
			if (channels <= 0 || blockAlign < (long)channels * ((bits + 7) / 8))
			{
				throw new Exception(string.Format("Block align {0} doesn't match {1} channel(s) of {2} bits.", blockAlign, channels, bits));
			}

			_bits = bits;
			_channels = channels;
			_blockAlign = blockAlign;
			_floating = floating;
			_compressionLevel = compressionLevel;
			_version = version;
			_spUnBitArray = new ApeUnBitArray();
		}

		/// <summary>
		/// Assign data.
		/// </summary>
		/// <param name="frame">Data block of one frame.</param>
		/// <param name="blocks">Count of blocks.</param>
		/// <param name="remainder">Remainder.</param>
		public void Assign(byte[] frame, uint blocks, int remainder = 0)
		{
			// Zero blocks and a null frame both throw the same exception type.
			if (blocks == 0 || frame == null)
			{
				throw new ArgumentNullException();
			}

			Initialize(frame, blocks, remainder);
			Start();
		}

		/// <summary>
		/// Has next block.
		/// </summary>
		/// <returns>Has.</returns>
		public bool Has()
		{
			return _currentBlock < _totalBlocks;
		}

		/// <summary>
		/// Clear.
		/// </summary>
		/// <param name="skipBlocks">Skip blocks param.</param>
		public void Clear(int skipBlocks = 0)
		{
			if (_skipBlocks >= 0)
			{
				_skipBlocks = skipBlocks;
			}

			// Zeroing both counters makes Has false until the next Assign.
			_currentBlock = 0;
			_totalBlocks = 0;
		}

		/// <summary>
		/// Decode from frame and return byte buffer.
		/// </summary>
		/// <param name="buffer">Buffer.</param>
		/// <param name="offset">Offset.</param>
		/// <param name="count">Count.</param>
		/// <returns>Buffer.</returns>
		public int Get(byte[] buffer, int offset, int count)
		{
			// Only whole blocks can be requested: count 10 with block align 4 throws.
			if (count % _blockAlign != 0)
			{
				throw new Exception(string.Format("Required count of {0} doesn't aligned to {1}.", count, _blockAlign));
			}

			if (_currentBlock >= _totalBlocks)
			{
				throw new Exception("Block decoding ended!");
			}

			// Pending skipped blocks are decoded along with the requested ones but not copied out.
			// With count 4096, align 4 and 10 skipped, 1034 blocks are decoded and the copy starts
			// 40 bytes further on.
			var blocks = (uint)((count / _blockAlign) + _skipBlocks);
			var skip = (long)(_currentBlock + _skipBlocks) * _blockAlign;

			Decode(blocks);

			// Decode clamps to the frame end, so near the end of a frame this can be less than
			// count.
			var length = (long)_currentBlock * _blockAlign - skip;

			// End runs once, right after the last block of the frame is decoded.
			if (_currentBlock == _totalBlocks)
			{
				End();
			}

			if (_floating)
			{
				// FloatTransform counts in 32-bit words, so the byte offset is divided by four.
				FloatTransform(skip / sizeof(uint), blocks);
			}

			Array.Copy(_buffer, skip, buffer, offset, length);

			// A skip set by Clear applies only to the first Get after it.
			_skipBlocks = 0;

			return (int)length;
		}

		/// <summary>
		/// Decode from frame and return byte buffer.
		/// </summary>
		/// <param name="frame">Input packed frame.</param>
		/// <param name="blocks">Count of blocks.</param>
		/// <param name="remainder">Remainder.</param>
		/// <returns>Unpacked frame.</returns>
		public byte[] Decode(byte[] frame, uint blocks, int remainder = 0)
		{
			// Zero blocks return null here instead of throwing as Assign does.
			if (blocks == 0)
			{
				return null;
			}

			Initialize(frame, blocks, remainder);
			Start();

			Decode(blocks);

			End();

			if (_floating)
			{
				FloatTransform(0L, blocks);
			}

			// The array is the decoder's own buffer, and the next call with the same size reuses
			// it.
			return _buffer;
		}

		/// <summary>
		/// Float transform.
		/// </summary>
		/// <param name="skip">Skip count of data to buffer.</param>
		/// <param name="blocks">Count of blocks.</param>
		private unsafe void FloatTransform(long skip, long blocks)
		{
			// The remaining space is counted in words: a 4096-byte buffer with skip 100 leaves
			// 924.
			var available = (long)(_buffer.Length / sizeof(uint)) - skip;
			if (skip < 0 || available <= 0)
			{
				return;
			}

			// Clamping keeps the loop inside the buffer; 924 words on 2 channels allow at most 462
			// blocks.
			blocks = Math.Min(blocks, available / _channels);

			fixed (byte* pBuffer = _buffer)
			{
				var buffer = (uint*)pBuffer;
				buffer += skip;
				if (_channels == 2)
				{
					while (blocks-- > 0)
					{
						uint left = *buffer;
						uint right = *(buffer + 1);
						uint a = 0;
						uint b = 0;

						a |= (left & 0xc3ffffff);
						b |= (right & 0xc3ffffff);

						a |= (~(left & 0x3c000000) ^ 0xc3ffffff);
						b |= (~(right & 0x3c000000) ^ 0xc3ffffff);

						if ((a & BitConstants.BIT31) > 0)
						{
							a = (~a | BitConstants.BIT31);
						}

						if ((b & BitConstants.BIT31) > 0)
						{
							b = (~b | BitConstants.BIT31);
						}

						*buffer = a;
						*(buffer + 1) = b;

						buffer += 2;
					}
				}
				else
				{
					// Non-stereo data is walked one sample at a time, so blocks become a sample
					// count.
					blocks *= _channels;

					while (blocks-- > 0)
					{
						uint left = *buffer;
						uint a = 0;
						a |= (left & 0xc3ffffff);
						a |= (~(left & 0x3c000000) ^ 0xc3ffffff);
						if ((a & BitConstants.BIT31) > 0)
						{
							a = (~a | BitConstants.BIT31);
						}

						*buffer++ = a;
					}
				}
			}
		}

		/// <summary>
		/// Initialize data.
		/// </summary>
		/// <param name="frame">Input packed frame.</param>
		/// <param name="blocks">Count of blocks.</param>
		/// <param name="remainder">Remainder.</param>
		private void Initialize(byte[] frame, uint blocks, int remainder = 0)
		{
			// Initialize buffer.
			var bufferSize = blocks * _blockAlign;
			// The buffer is reallocated only when the size changes, so frames with equal block
			// counts share it.
			if (_buffer == null || _buffer.Length != bufferSize)
			{
				_buffer = new byte[bufferSize];
			}

			_totalBlocks = blocks;
			_currentBlock = 0;

			// Initialize bit processor for decode.
			_spUnBitArray.Assign(frame, remainder);

			// Create predictor, BitArray states.
			if (_initialized)
			{
				// Predictors and channel states are created once per decoder. Later frames only
				// rebind the reader and are reset in Start.
				return;
			}

			_initialized = true;
			_interimMode = false;

			_aryPredictor = new IPredictorDecompress[_channels];
			_aryBitArrayStates = new ApeUnBitArray.State[_channels];

			for (var i = 0; i < _channels; i++)
			{
				if (_version >= 3950)
				{
					// Samples under 32 bits use int predictors, and 32-bit samples use long ones.
					if (_bits < 32)
					{
						_aryPredictor[i] = new PredictorDecompress3950toCurrentInt(_compressionLevel, _version, _bits);
					}
					else
					{
						_aryPredictor[i] = new PredictorDecompress3950toCurrentLong(_compressionLevel, _version, _bits);
					}
				}
				else
				{
					throw new Exception(string.Format("Legacy version '{0}' doesn't supported.", _version));
				}

				_aryPredictor[i].SetInterimMode(_interimMode);

				_aryBitArrayStates[i] = new ApeUnBitArray.State();
			}
		}

		/// <summary>
		/// Start decoding.
		/// </summary>
		private void Start()
		{
			_CRC = uint.MaxValue;
			// The first 32 raw bits of a frame hold the stored CRC, read before the range coder
			// starts.
			_storedCRC = _spUnBitArray.DecodeValueXBits(32);
			_specialCodes = 0;

			if (GetUsesSpecialFrames(_version))
			{
				// Bit 31 of the stored CRC signals a second raw 32-bit word of special codes. It
				// is cleared afterwards so it never stays in the CRC.
				if ((_storedCRC & BitConstants.BIT31) > 0)
				{
					// Get special codes.
					_specialCodes = _spUnBitArray.DecodeValueXBits(32);
				}

				_storedCRC &= ~BitConstants.BIT31;
			}

			// Flush filters.
			for (var channel = 0; channel < _channels; channel++)
			{
				// Predictors and channel states are reset every frame, so no frame depends on the
				// one before it.
				_aryPredictor[channel].Flush();
				_spUnBitArray.FlushState(ref _aryBitArrayStates[channel]);
			}

			// The range coder starts only after the raw words, at the next byte boundary.
			_spUnBitArray.FlushBitArray();

			// _lastX feeds the first Y prediction, so it is reset with each frame.
			_lastX = 0;
		}

		/// <summary>
		/// Decode blocks.
		/// </summary>
		/// <param name="blocks">Count of blocks.</param>
		private void Decode(uint blocks)
		{
			// blocks turns from a count into an end index clamped to the frame: current 1000,
			// request 500, total 1200 gives 1200.
			blocks = Math.Min(_currentBlock + blocks, _totalBlocks);

			uint currentFrameBlock = _currentBlock;

			// Decode.
			if (_channels > 2)
			{
				while (currentFrameBlock < blocks)
				{
					// Each channel beyond two is decoded alone, with no input from other channels.
					var dataX = new int[_channels];

					for (var channel = 0; channel < _channels; channel++)
					{
						dataX[channel] = _aryPredictor[channel].Decompress(_spUnBitArray.DecodeValueRange(ref _aryBitArrayStates[channel]), 0);
					}

					Unprepare(currentFrameBlock, dataX);
					currentFrameBlock++;
				}
			}
			else
			{
				if (_channels == 2)
				{
					// With codes 1 and 2 both set, the frame is all zero and nothing is read from
					// the stream.
					if ((_specialCodes & 1u) > 0 &&
						(_specialCodes & 2u) > 0)
					{
						while (currentFrameBlock < blocks)
						{
							Unprepare(currentFrameBlock, new[] { 0, 0 });
							currentFrameBlock++;
						}
					}
					else if ((_specialCodes & 4u) > 0)
					{
						// TRUE MONO IMAGE
						while (currentFrameBlock < blocks)
						{
							// Only channel 0 is coded here. A zero second value makes Unprepare
							// write the same sample to both sides.
							var dataX = new[]
							{
								_aryPredictor[0].Decompress(_spUnBitArray.DecodeValueRange(ref _aryBitArrayStates[0]), 0),
								0
							};

							Unprepare(currentFrameBlock, dataX);
							currentFrameBlock++;
						}
					}
					else
					{
						// STANDARD STEREO
						while (currentFrameBlock < blocks)
						{
							// Y's residual is read before X's. Y is predicted from the previous X,
							// and X from the new Y, so this order is fixed by the stream.
							var residualY = _spUnBitArray.DecodeValueRange(ref _aryBitArrayStates[1]);
							var residualX = _spUnBitArray.DecodeValueRange(ref _aryBitArrayStates[0]);

							var Y = _aryPredictor[1].Decompress(residualY, _lastX);
							_lastX = _aryPredictor[0].Decompress(residualX, Y);

							Unprepare(currentFrameBlock, new[] { _lastX, Y });
							currentFrameBlock++;
						}
					}
				}
				else
				{
					if (_channels == 1)
					{
						// Code 1 on mono marks an all-zero frame.
						if ((_specialCodes & 1u) > 0)
						{
							while (currentFrameBlock < blocks)
							{
								Unprepare(currentFrameBlock, new[] { 0, 0 });
								currentFrameBlock++;
							}
						}
						else
						{
							// TRUE-MONO
							while (currentFrameBlock < blocks)
							{
								var dataX = new[]
								{
									_aryPredictor[0].Decompress(_spUnBitArray.DecodeValueRange(ref _aryBitArrayStates[0]), 0),
									0
								};

								Unprepare(currentFrameBlock, dataX);
								currentFrameBlock++;
							}
						}
					}
				}
			}

			// A path that stops short of the end index raises an error instead of leaving old
			// samples in the buffer.
			if (blocks != currentFrameBlock)
			{
				throw new Exception("Error processing.");
			}

			_currentBlock = currentFrameBlock;
		}

		/// <summary>
		/// End.
		/// </summary>
		private void End()
		{
			// Final drops the frame reference, so a new Assign is needed before reading again.
			_spUnBitArray.Final();

			_CRC = _CRC ^ uint.MaxValue;
			_CRC >>= 1;
		}

		/// <summary>
		/// Unprepare frame block.
		/// </summary>
		/// <param name="block">Current block in buffer.</param>
		/// <param name="data">Data block.</param>
		private unsafe void Unprepare(uint block, int[] data)
		{
			fixed (byte* pBuffer = _buffer)
			{
				if (_bits == 32)
				{
					var buffer = (int*)pBuffer;
					// The offset is in samples: the block times the channel count.
					buffer += block * (uint)_channels;

					// Create stereo if possible.
					if (_channels == 2)
					{
						// Stereo arrives as X and a difference Y: left = X - Y/2 and right = left
						// + Y. With X 10 and Y 4 this gives 8 and 12. The division truncates
						// toward zero, so Y = -3 halves to -1.
						var left = data[0] - (data[1] / 2);
						var right = left + data[1];
						*buffer++ = left;
						*buffer = right;
					}
					else
					{
						for (var channel = 0; channel < _channels; channel++)
						{
							*buffer++ = data[channel];
						}
					}
				}
				else
				{
					if (_channels == 2)
					{
						if (_bits == 16)
						{
							var buffer = (short*)pBuffer;

							buffer += block * (uint)_channels;

							int left = 0;
							int right = 0;

							{
								var leftTemp = data[0] - (data[1] / 2);
								var rightTemp = leftTemp + data[1];

								// 16-bit output throws instead of wrapping when a rebuilt sample
								// leaves the short range.
								if (leftTemp < -32768 || leftTemp > 32767)
								{
									throw new Exception("Overflow");
								}

								left = (short)leftTemp;

								if (rightTemp < -32768 || rightTemp > 32767)
								{
									throw new Exception("Overflow");
								}

								right = (short)rightTemp;
							}

							*buffer++ = (short)left;
							*buffer = (short)right;
						}
						else if (_bits == 24)
						{
							var buffer = pBuffer;

							buffer += block * _blockAlign;
							var leftTemp = data[0] - (data[1] / 2);
							var rightTemp = leftTemp + data[1];

							uint left = 0;
							if (leftTemp < 0)
							{
								// For negatives, adding 2^23 and setting bit 23 gives the 24-bit
								// two's complement: -1 becomes 0xFFFFFF.
								left = (uint)((leftTemp + 8388608) | 8388608);
							}
							else
							{
								left = (uint)leftTemp;
							}

							*buffer++ = (byte)(left & 0xff);
							*buffer++ = (byte)((left >> 8) & 0xff);
							*buffer++ = (byte)((left >> 16) & 0xff);

							uint right = 0;
							if (rightTemp < 0)
							{
								right = (uint)((rightTemp + 8388608) | 8388608);
							}
							else
							{
								right = (uint)rightTemp;
							}

							*buffer++ = (byte)(right & 0xff);
							*buffer++ = (byte)((right >> 8) & 0xff);
							*buffer = (byte)((right >> 16) & 0xff);
						}
					else if (_bits == 8)
					{
						var buffer = pBuffer;
						buffer += block * _blockAlign;

						// 8-bit PCM is unsigned, so 128 is added to centre it.
						byte left = (byte)((data[0] - (data[1] / 2)) + 128);
						*buffer = left;

						byte right = (byte)(left + data[1]);
						*(buffer + 1) = right;
						}
					}
					else if (_channels == 1)
					{
						if (_bits == 16)
						{
							var buffer = (short*)pBuffer;

							// Get channel 0 data.
							buffer += block;
							*buffer = (short)data[0];
						}
						else if (_bits == 24)
						{
							var leftTemp = data[0];

							uint left = 0;
							if (leftTemp < 0)
							{
								left = (uint)((leftTemp + 8388608) | 8388608);
							}
							else
							{
								left = (uint)leftTemp;
							}

							var buffer = pBuffer;
							buffer += block * _blockAlign;
							*buffer++ = (byte)(left & 0xff);
							*buffer++ = (byte)((left >> 8) & 0xff);
							*buffer = (byte)((left >> 16) & 0xff);
						}
						else if (_bits == 8)
						{
							pBuffer[block] = (byte)(data[0] + 128);
						}
					}
					else
					{
						// Other channel counts are written interleaved, with _bits / 8 bytes per
						// sample.
						var buffer = pBuffer + block * _blockAlign;

						for (var channel = 0; channel < _channels; channel++)
						{
							if (_bits == 16)
							{
								*(short*)buffer = (short)data[channel];
							}
							else if (_bits == 24)
							{
								buffer[0] = (byte)(data[channel] & 0xff);
								buffer[1] = (byte)((data[channel] >> 8) & 0xff);
								buffer[2] = (byte)((data[channel] >> 16) & 0xff);
							}
							else if (_bits == 8)
							{
								*buffer = (byte)(data[channel] + 128);
							}

							buffer += _bits / 8;
						}
					}
				}
			}
		}

		/// <summary>
		/// Get uses special frames.
		/// </summary>
		/// <param name="version">Version of APE.</param>
		/// <returns>True if uses.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool GetUsesSpecialFrames(int version)
		{
			// Versions above 3820 may carry special codes after the CRC.
			return version > 3820;
		}

		#region IDisposable Members

		/// <summary>
		/// Dispose data.
		/// </summary>
		public void Dispose()
		{
			// The work is done once; a second call finds _initialized false.
			if (_initialized)
			{
				_initialized = false;

				_spUnBitArray = null;

				for (var i = 0; i < _channels; i++)
				{
					_aryPredictor[i].Dispose();
				}
			}
		}

		#endregion
	}
}
