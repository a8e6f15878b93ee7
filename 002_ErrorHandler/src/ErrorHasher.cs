/*
 * Builds four-byte keys for errors. The low two bytes hold an identifier or error number. The high
 * two bytes hold the error class plus an operation relation, or the class plus 4 for fixed errors.
 * ErrorHandlerInverter uses Value as a dictionary key, and ToString gives the form used in logs.
 */
namespace ErrorHandler
{
    public class ErrorHasher
    {
        public enum ErrorClass
        {
            ChargePoint = 0,
            ExternalElectricMeter = 100,
            Inverter = 200
        }

        public static ErrorHash GetHash(ErrorClass errorClass, ErrorToOperationRelationship relation, ushort identifier)
        {
            // Example: Inverter (200) + Write (2) gives 202. With identifier 16, ToString prints
            // 00CA::0010, and on a little-endian machine Value is 0x00CA0010.
            var classAndRelation = (ushort)((ushort)relation + (ushort)errorClass);
            var hashArray = new byte[4];
            BitConverter.GetBytes(identifier).CopyTo(hashArray, 0);
            BitConverter.GetBytes(classAndRelation).CopyTo(hashArray, 2);

            return new ErrorHash(hashArray);
        }

        public static ErrorHash GetHash(Errors.Internal.FunctionUnspecificChargePointErrors error)
        {
            // The class byte is the class plus 4 (4, 104 or 204), which is above any relation sum
            // of 1-3. Fixed keys therefore cannot equal keys built from Read, Write or Parse. The
            // error number then fills bytes 0 and 1.
            byte[] hashArray = { 0, 0, (ushort)ErrorClass.ChargePoint + 4, 0 };
            BitConverter.GetBytes((ushort)error).CopyTo(hashArray, 0);

            return new ErrorHash(hashArray);
        }

        public static ErrorHash GetHash(Errors.Internal.FunctionUnspecificExternalElectricMeterErrors error)
        {
            byte[] hashArray = { 0, 0, (ushort)ErrorClass.ExternalElectricMeter + 4, 0 };
            BitConverter.GetBytes((ushort)error).CopyTo(hashArray, 0);

            return new ErrorHash(hashArray);
        }

        public static ErrorHash GetHash(Errors.Internal.FunctionUnspecificInverterErrors error)
        {
            byte[] hashArray = { 0, 0, (ushort)ErrorClass.Inverter + 4, 0 };
            BitConverter.GetBytes((ushort)error).CopyTo(hashArray, 0);

            return new ErrorHash(hashArray);
        }

        public readonly struct ErrorHash
        {
            private readonly byte[] _bytes;

            internal ErrorHash(byte[] bytes)
            {
                if (bytes.Length != 4)
                {
                    throw new ArgumentException("Array must be 4 bytes long");
                }

                _bytes = bytes;
            }

            public uint Value => BitConverter.ToUInt32(_bytes, 0);

            public override string ToString()
            {
                return $"{BitConverter.ToUInt16(_bytes, 2):X4}::{BitConverter.ToUInt16(_bytes, 0):X4}";
            }
        }
    }
}
