/*
 * Static helpers that copy, shift, zero and search byte ranges through pinned pointers, moving
 * four bytes at a time and then finishing the last zero to three bytes singly. Copy and Move pick
 * a forward or backward pass from the order of the two indices, so an overlapping range in one
 * array is read before it is overwritten. Move also zeroes the source bytes the destination did
 * not cover. Copy, Move and Clear do nothing when count is zero. The Find overloads return the
 * absolute byte offset of the first match, or -1.
 */
using System.Runtime.InteropServices;

namespace Agilent.B1500.Library {
	public class Buffer {

		#region constructor
		private Buffer() {
		}
		#endregion

		#region buffer copy
		/// <summary>
		/// Copies count bytes without zeroing anything. Null or zero-length arrays raise
		/// ArgumentNullException. A negative count, or a range past either array's end, raises
		/// ArgumentOutOfRangeException.
		/// </summary>
		public static unsafe void Copy(byte[] srcBuffer, byte[] dstBuffer, int srcIndex, int dstIndex, int count) {

			if (srcBuffer != null && dstBuffer != null) {
				if (srcBuffer.Length > 0 && dstBuffer.Length > 0) {
					if (count > 0) {
						if (srcIndex >= 0 && dstIndex >= 0 && (srcIndex + count) <= srcBuffer.Length && (dstIndex + count) <= dstBuffer.Length) {

							// Front to back is correct when the source starts at or after the
							// destination, because each source byte is read before a later write
							// reaches it. Equal indices also take this pass.
							if (srcIndex >= dstIndex) {	// forward copy
								fixed (byte* pSrc = srcBuffer, pDst = dstBuffer) {

									int remains = count;
									int* p = (int*) (pSrc + srcIndex);
									int* q = (int*) (pDst + dstIndex);

									while (remains >= 4) {
										*q++ = *p++;
										remains -= 4;
									}

									byte* r = (byte*) p;
									byte* s = (byte*) q;

									while (remains > 0) {
										*s++ = *r++;
										remains -= 1;
									}
								}
							} else if (srcIndex < dstIndex) {	// backward copy
								fixed (byte* pSrc = srcBuffer, pDst = dstBuffer) {

									int remains = count;
									int* p = (int*) (pSrc + srcIndex + count);
									int* q = (int*) (pDst + dstIndex + count);

									while (remains >= 4) {
										*--q = *--p;
										remains -= 4;
									}

									byte* r = (byte*) p;
									byte* s = (byte*) q;

									while (remains > 0) {
										*--s = *--r;
										remains -= 1;
									}
								}
							}
						} else {
							throw new System.ArgumentOutOfRangeException();
						}
					} else if (count < 0) {
						throw new System.ArgumentOutOfRangeException();
					}
				} else {
					throw new System.ArgumentNullException();
				}
			} else {
				throw new System.ArgumentNullException();
			}
		}
		#endregion

		#region buffer move
		/// <summary>
		/// Shifts count bytes within one array, then zeroes whatever part of the old source range
		/// the destination did not cover, so vacated bytes read as zero.
		/// </summary>
		public static unsafe void Move(byte[] buffer, int srcIndex, int dstIndex, int count) {

			if (buffer != null && buffer.Length > 0) {
				if (count > 0) {
					if (srcIndex >= 0 && dstIndex >= 0 && (srcIndex + count) <= buffer.Length && (dstIndex + count) <= buffer.Length) {
						if (srcIndex > dstIndex) {	// forward copy
							fixed (byte* p = buffer) {

								int remains = count;
								int* s = (int*) (p + srcIndex);
								int* t = (int*) (p + dstIndex);
								byte* src, dst;

								while (remains >= 4) {
									*t++ = *s++;
									remains -= 4;
								}

								src = (byte*) s;
								dst = (byte*) t;

								while (remains > 0) {
									*dst++ = *src++;
									remains -= 1;
								}

								// After the copy, dst sits at dstIndex + count. If that lies past
								// srcIndex, the ranges overlapped and only the source tail is
								// cleared: Move(b, 16, 8, 24) fills 8..31 and zeroes 32..39.
								// Otherwise the whole source range is cleared.
								if ((dst - (p + srcIndex)) > 0) {	// forward copy positive is copied
									t = (int*) dst;
									remains = srcIndex - dstIndex;
								} else {
									t = (int*) (p + srcIndex);
									remains = count;
								}

								while (remains >= 4) {
									*t++ = 0;
									remains -= 4;
								}

								dst = (byte*) t;

								while (remains > 0) {
									*dst++ = 0;
									remains -= 1;
								}
							}
						} else if (srcIndex < dstIndex) {	// backward copy
							fixed (byte* p = buffer) {

								int remains = count;
								int* s = (int*) (p + srcIndex + count);
								int* t = (int*) (p + dstIndex + count);
								byte* src, dst;

								while (remains >= 4) {
									*--t = *--s;
									remains -= 4;
								}

								src = (byte*) s;
								dst = (byte*) t;

								while (remains > 0) {
									*--dst = *--src;
									remains -= 1;
								}

								// After the copy, dst sits at dstIndex. If that lies below the old
								// source end, only [srcIndex, dstIndex) is cleared, working
								// downward: Move(b, 48, 56, 24) fills 56..79 and zeroes 48..55.
								if ((dst - (p + srcIndex + count)) < 0) {	// backward copy negative is copied
									t = (int*) dst;
									remains = dstIndex - srcIndex;
								} else {
									t = (int*) (p + srcIndex + count);
									remains = count;
								}

								while (remains >= 4) {
									*--t = 0;
									remains -= 4;
								}

								dst = (byte*) t;

								while (remains > 0) {

									*--dst = 0;
									remains -= 1;
								}
							}
						}
					} else {
						throw new System.ArgumentOutOfRangeException();
					}
				} else if (count < 0) {
					throw new System.ArgumentOutOfRangeException();
				}
			} else {
				throw new System.ArgumentNullException();
			}
		}
		#endregion

		#region buffer clear
		public static unsafe void Clear(byte[] buffer, int index, int count) {

			if (buffer != null && buffer.Length > 0) {
				if (count > 0) {
					if (index >= 0 && (index + count) <= buffer.Length) {
						fixed (byte* p = buffer) {

							int* q = (int*) (p + index);
							int remains = count;

							while (remains >= 4) {
								*q++ = 0;
								remains -= 4;
							}

							byte* r = (byte*) q;

							while (remains > 0) {
								*r++ = 0;
								remains -= 1;
							}
						}
					} else {
						throw new System.ArgumentOutOfRangeException();
					}
				} else if (count < 0) {
					throw new System.ArgumentOutOfRangeException();
				}
			} else {
				throw new System.ArgumentNullException();
			}
		}
		#endregion

		#region buffer find
		/// <summary>
		/// Compares 8-byte values at index, index + 8 and so on, while a whole value still fits
		/// before index + count, and stops at the first equal one. A count smaller than 8 throws.
		/// </summary>
		public static unsafe int Find(byte[] buffer, int index, int count, long val) {

			int offset = -1;

			if (buffer != null && buffer.Length > 0) {
				int step = Marshal.SizeOf(val.GetType());

				if (count >= step) {
					if (index >= 0 && (index + count) <= buffer.Length) {
						fixed (byte* pbuff = buffer) {

							long* p = (long*) (pbuff + index);

							for (int end = index + count, i = index; (i + step) <= end && offset < 0; i += step) {

								if (p[0] == val) {
									offset = i;
								}
								p += 1;
							}
						}
					} else {
						throw new System.ArgumentOutOfRangeException();
					}
				} else {
					throw new System.ArgumentOutOfRangeException();
				}
			} else {
				throw new System.ArgumentNullException();
			}

			return offset;
		}

		public static int Find(byte[] buffer, int index, int count, System.Guid val) {
			return Find(buffer, index, count, Marshal.SizeOf(val.GetType()), val);
		}

		/// <summary>
		/// step only sets the stride between tried positions; each comparison still reads a full
		/// 16-byte Guid. With step 24, the Guids at index, index + 24 and index + 48 are compared,
		/// skipping the bytes between them.
		/// </summary>
		public static unsafe int Find(byte[] buffer, int index, int count, int step, System.Guid val) {

			int offset = -1;

			if (buffer != null && buffer.Length > 0) {
				int size = Marshal.SizeOf(val.GetType());

				if (count >= size && step > 0) {
					if (index >= 0 && (index + count) <= buffer.Length) {
						fixed (byte* pbuff = buffer) {

							System.Guid* p = (System.Guid*) (pbuff + index);

							for (int end = index + count, i = index; (i + size) <= end && offset < 0; i += step) {

								if (p[0] == val) {
									offset = i;
								}
								p = (System.Guid*) (((byte*) p) + step);
							}
						}
					} else {
						throw new System.ArgumentOutOfRangeException();
					}
				} else {
					throw new System.ArgumentOutOfRangeException();
				}
			} else {
				throw new System.ArgumentNullException();
			}

			return offset;
		}
		#endregion
	}
}
