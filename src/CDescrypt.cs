/*
 * Header cipher whose 4-byte key carries over between calls. Each decrypt takes the block's first
 * 4 bytes as the new synchronized key, XORs them with the previous one to get the working key, and
 * reads the next 4 bytes as a checksum. If the checksum already matches the payload, the payload
 * is left as is; otherwise the payload is XORed with the working key and checked again. Because of
 * the chained key, blocks must be decrypted in arrival order, and init() zeroes both keys.
 */
using System;

namespace ClientNetwork
{
    public class CDescrypt : IDescrypt
    {

        public const int KEY_SIZE = 4;
        public const int CRC_SIZE = 4;
        public const int ENCRYPT_INFO_SIZE = KEY_SIZE + CRC_SIZE;

        // process_key = encrypted_key ^ synchronized_key
        byte[] _process_key;
        // synchronized_key;
        byte[] _sync_key;

        public CDescrypt()
        {
            _process_key = new byte[KEY_SIZE];
            _sync_key = new byte[KEY_SIZE];
        }

        public void init()
        {
            for (int i = 0; i < KEY_SIZE; ++i)
            {
                _process_key[i] = 0;
                _sync_key[i] = 0;
            }
        }

        /// <summary>
        /// A multiplicative rolling hash in which int arithmetic wraps on overflow. Example: bytes
        /// {1, 2} give hash 1 after the first byte, then 1·b + 2 with b = 63689·378551 wrapped to
        /// 32 bits.
        /// </summary>
        public int get_hash_value(byte[] buffer, int buffer_start_pos, int buffer_size)
        {
            int a = 378551;
            int b = 63689;
            int hash = 0;

            for (int i = 0; i < buffer_size; ++i)
            {
                hash = hash * b + buffer[buffer_start_pos + i];
                b = b * a;
            }
            return hash;
        }
        public unsafe bool decrypt(byte[] encrypted_data, int encrypted_start_pos, int encrypted_size, byte[] data, int data_start_pos, out int data_size)
        {
            int crc_value = 0;
            for (int i = 0; i < KEY_SIZE; ++i)
                _process_key[i] = (byte)(encrypted_data[encrypted_start_pos + i] ^ _sync_key[i]);

            System.Buffer.BlockCopy(encrypted_data, encrypted_start_pos, _sync_key, 0, KEY_SIZE);

            fixed (byte* p = &encrypted_data[encrypted_start_pos + KEY_SIZE]) {
                // Reads the 4 bytes after the key as one int in machine byte order.
                crc_value = *((int*)p);
            }

            if (crc_value == get_hash_value(encrypted_data, encrypted_start_pos + ENCRYPT_INFO_SIZE, encrypted_size - ENCRYPT_INFO_SIZE))
            {
                data_size = encrypted_size;
                return true;
            }

            // Payload byte i uses key byte i % 4; for example, i = 9 uses key byte 1.
            for (int i = ENCRYPT_INFO_SIZE; i < encrypted_size; ++i)
                data[encrypted_start_pos + i] = (byte)(encrypted_data[encrypted_start_pos + i] ^ _process_key[i % KEY_SIZE]);

            if (crc_value != get_hash_value(data, encrypted_start_pos + ENCRYPT_INFO_SIZE, encrypted_size - ENCRYPT_INFO_SIZE))
            {
                data_size = 0;
                return false;
            }

            data_size = encrypted_size;
            return true;
        }
    }

}
