using System;

namespace PelbeTro.Utilities
{
    /// <summary>
    /// SIMD-oriented Fast Mersenne Twister (SFMT19937), a pseudo-random generator of period
    /// 2^19937 - 1, written here in plain 32-bit arithmetic.
    /// </summary>
    public class SFMT
    {
        #region Parameters of SFMT19937

        private const int N = 156;
        private const int N32 = N * 4;
        private const int POS1 = 122;
        private const int SL1 = 18;
        private const int SL2 = 1;
        private const int SR1 = 11;
        private const int SR2 = 1;
        private static readonly uint[] s_mask = { 0xdfffffefU, 0xddfecb7fU, 0xbffaffffU, 0xbffffff6U };
        private static readonly uint[] s_parity = { 0x00000001U, 0x00000000U, 0x00000000U, 0x13c9e684U };

        #endregion

        private uint[] _state = new uint[N32];
        private int _index;

        /// <summary>
        /// Creates a generator seeded from the clock.
        /// </summary>
        public SFMT()
            : this(Environment.TickCount)
        {
        }

        /// <summary>
        /// Creates a generator with the given seed; the same seed gives the same sequence.
        /// </summary>
        public SFMT(int seed)
        {
            _state[0] = (uint)seed;
            for (int i = 1; i < N32; i++)
                _state[i] = (uint)(1812433253U * (_state[i - 1] ^ (_state[i - 1] >> 30)) + i);
            _index = N32;
            CertifyPeriod();
        }

        /// <summary>
        /// Returns the next 32-bit random number.
        /// </summary>
        public uint Next()
        {
            if (_index >= N32)
            {
                GenerateAll();
                _index = 0;
            }
            return _state[_index++];
        }

        /// <summary>
        /// Returns a random number from 0 to <paramref name="maxValue"/>, excluded.
        /// </summary>
        public uint Next(uint maxValue)
        {
            return (uint)(NextDouble() * maxValue);
        }

        /// <summary>
        /// Returns a random number from 0 to 1, excluded.
        /// </summary>
        public double NextDouble()
        {
            return Next() * (1.0 / 4294967296.0);
        }

        /// <summary>
        /// Makes sure the state lies in the part of the space that has the full period.
        /// </summary>
        private void CertifyPeriod()
        {
            uint inner = 0;
            for (int i = 0; i < 4; i++)
                inner ^= _state[i] & s_parity[i];
            for (int i = 16; i > 0; i >>= 1)
                inner ^= inner >> i;
            if ((inner & 1) == 1)
                return;
            for (int i = 0; i < 4; i++)
            {
                uint work = 1;
                for (int j = 0; j < 32; j++)
                {
                    if ((work & s_parity[i]) != 0)
                    {
                        _state[i] ^= work;
                        return;
                    }
                    work <<= 1;
                }
            }
        }

        /// <summary>
        /// Fills the whole state with the next N 128-bit words.
        /// </summary>
        private void GenerateAll()
        {
            int r1 = N - 2;
            int r2 = N - 1;
            for (int i = 0; i < N; i++)
            {
                Recursion(i, (i + POS1) % N, r1, r2);
                r1 = r2;
                r2 = i;
            }
        }

        /// <summary>
        /// Computes the 128-bit word a from the words a, b, c and d (indices of 128-bit words).
        /// </summary>
        private void Recursion(int a, int b, int c, int d)
        {
            uint[] s = _state;
            a *= 4; b *= 4; c *= 4; d *= 4;

            // x = a << (SL2 * 8) and y = c >> (SR2 * 8), as 128-bit numbers.
            ulong th = ((ulong)s[a + 3] << 32) | s[a + 2];
            ulong tl = ((ulong)s[a + 1] << 32) | s[a];
            ulong xh = (th << (SL2 * 8)) | (tl >> (64 - SL2 * 8));
            ulong xl = tl << (SL2 * 8);
            th = ((ulong)s[c + 3] << 32) | s[c + 2];
            tl = ((ulong)s[c + 1] << 32) | s[c];
            ulong yh = th >> (SR2 * 8);
            ulong yl = (tl >> (SR2 * 8)) | (th << (64 - SR2 * 8));

            uint[] x = { (uint)xl, (uint)(xl >> 32), (uint)xh, (uint)(xh >> 32) };
            uint[] y = { (uint)yl, (uint)(yl >> 32), (uint)yh, (uint)(yh >> 32) };
            for (int i = 0; i < 4; i++)
                s[a + i] = s[a + i] ^ x[i] ^ ((s[b + i] >> SR1) & s_mask[i]) ^ y[i] ^ (s[d + i] << SL1);
        }
    }
}
