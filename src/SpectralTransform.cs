/*
 * Computes an in-place radix-2 Fourier transform of a complex array of power-of-two length. It
 * first reorders entries into bit-reversed index order, then merges butterflies of doubling
 * length. The inverse uses a positive exponent and divides every entry by the count.
 */
namespace Valvalin;

static class SpectralTransform {
    public static void Fft(System.Numerics.Complex[] data, bool inverse) {
        int n = data.Length;
        for (int i = 1, j = 0; i < n; i++) {
            int bit = n >> 1;
            // Adds one to j with its bits read from the top; for n = 8, j runs 0, 4, 2, 6, 1 as i
            // runs 1 to 5.
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (data[i], data[j]) = (data[j], data[i]);
        }
        for (int length = 2; length <= n; length <<= 1) {
            var step = System.Numerics.Complex.FromPolarCoordinates(1, (inverse ? 2 : -2) * Math.PI / length);
            for (int start = 0; start < n; start += length) {
                var twiddle = System.Numerics.Complex.One;
                for (int i = 0; i < length / 2; i++) {
                    var even = data[start + i];
                    var odd = data[start + i + length / 2] * twiddle;
                    data[start + i] = even + odd;
                    data[start + i + length / 2] = even - odd;
                    twiddle *= step;
                }
            }
        }
        if (inverse) for (int i = 0; i < n; i++) data[i] /= n;
    }
}
