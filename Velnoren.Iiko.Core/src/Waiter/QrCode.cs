/*
 * The QR matrix of the pairing link: encoding is handed on to the Net.Codecrete.QrCodeGenerator
 * package, with the shape WaiterPairing calls (text, level, version range, mask, boost) and the
 * modules as a [row, column] matrix. The package always picks the mask itself, as mask -1 asks.
 */
using Gen = Net.Codecrete.QrCodeGenerator;

namespace Velnoren.Iiko.Core.Waiter
{
    internal sealed class QrCode
    {
        internal enum Ecc { Low, Medium, Quartile, High }

        private static readonly Gen.QrCode.Ecc[] Levels = { Gen.QrCode.Ecc.Low, Gen.QrCode.Ecc.Medium, Gen.QrCode.Ecc.Quartile, Gen.QrCode.Ecc.High };

        private readonly Gen.QrCode _code;

        private QrCode(Gen.QrCode code)
        {
            _code = code;
        }

        public static QrCode EncodeText(string text, Ecc ecl, int minVersion, int maxVersion, int mask, bool boostEcl)
            => new QrCode(Gen.QrCode.EncodeTextAdvanced(text, Levels[(int)ecl], boostEcl, minVersion, maxVersion));

        public bool[,] ToMatrix()
        {
            var matrix = new bool[_code.Size, _code.Size];
            for (var y = 0; y < _code.Size; y++)
                for (var x = 0; x < _code.Size; x++)
                    matrix[y, x] = _code.GetModule(x, y);
            return matrix;
        }
    }
}
