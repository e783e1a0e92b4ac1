/*
 * Converts security identifiers between the binary SID layout and the "S-1-..." string form by
 * hand. ConvertToStringSid reads a revision byte, a sub-authority count, a 48-bit big-endian
 * identifier authority, and then 32-bit little-endian sub-authorities. ConvertToSbyteSid builds
 * the same layout from a string and returns it as signed bytes. The private helpers handle byte
 * order and the conversion from byte to sbyte.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

using Codice.CM.Common;

namespace Codice.CM.SEIDInfo
{
    public class SidConverter
    {    		
        /// <summary>
        /// Example: bytes 01 02 00 00 00 00 00 05 20 00 00 00 20 02 00 00 give revision 1, two
        /// sub-authorities, authority 5, then 0x20 = 32 and 0x220 = 544, so the result is
        /// "S-1-5-32-544". Any error, including an index past the end of a short array, is rethrown
        /// as CmException CANT_CONVERT_SID.
        /// </summary>
        public static string ConvertToStringSid(byte[] rawBytes)
        {
            try 
            {
                int version = rawBytes[0];

                if ( version != SID_REVISION )
                {
                throw new ArgumentException("Invalid SID version");
                }

                int subAuthorityCount= rawBytes[1];
                if ( subAuthorityCount > 15 )
                {
                    throw new ArgumentException("Invalid SID");
                }

                StringBuilder sb = new StringBuilder();
                // The revision is already known to be 1 at this point, so it is written as a
                // literal.
                sb.Append("S-1");
                sb.Append("-");
    				
                // Bytes 2 to 7 hold the authority with the most significant byte first.
                ulong identidierAuthority = ((ulong)rawBytes[2])<<40 |
                                            ((ulong)rawBytes[3])<<32 |
                                            ((ulong)rawBytes[4])<<24 |
                                            ((ulong)rawBytes[5])<<16 |
                                            ((ulong)rawBytes[6])<<8 |
                                            ((ulong)rawBytes[7])<<0;

                sb.Append(identidierAuthority);


                for ( int index = 0; index < subAuthorityCount; index++ )
                {
                    // Each sub-authority takes four bytes after the 8-byte header, stored least
                    // significant byte first.
                    int offset = 8 + index * 4;
                    uint subAuthority = ((uint)rawBytes[offset+3])<<24 |
                                        ((uint)rawBytes[offset+2])<<16 |
                                        ((uint)rawBytes[offset+1])<<8 |
                                        ((uint)rawBytes[offset+0])<<0;
                    sb.Append("-");
                    sb.Append(subAuthority);
                }

                return sb.ToString();
            } 
            catch ( Exception ex )
            {
                throw new CmException("CANT_CONVERT_SID", ex.Message);
            }
        }

        /// <summary>
        /// Example: "S-1-5-32-544" splits into five parts, so the count is 5 - 3 = 2. The bytes are
        /// 1, 2, then 00 00 00 00 00 05, then 20 00 00 00 and 20 02 00 00. Null, empty or dash-free
        /// input returns null; parse failures are rethrown as an Exception with an
        /// INVALID_SID_FORMAT message.
        /// </summary>
        public static sbyte[] ConvertToSbyteSid(string sid)
        {
            if(sid == null || sid == string.Empty) 
            {
                return null;
            }

            if(sid.IndexOf("-") < 0)
            {
                return null;
            }

            try 
            {
                string[] inSidSplit = sid.Split("-".ToCharArray());

                // The first three parts are "S", the revision and the authority, so every further
                // part is one sub-authority.
                int countOfID = inSidSplit.Length - 3;

                ArrayList inBytes = new ArrayList();

                inBytes.Add(byte.Parse(inSidSplit[1]));
                inBytes.Add(byte.Parse(countOfID.ToString()));

                inBytes.AddRange(ConvertTo48bitBigEndian(inSidSplit[2]));      

                for(int i = 3; i < inSidSplit.Length; i++)
                {
                    inBytes.AddRange(ConvertTo32bitLittleEndian(inSidSplit[i]));
                } 

                return ConvertToSbyte(inBytes);
            } 
            catch(Exception ex) 
            {
                throw new Exception(string.Format("INVALID_SID_FORMAT: '{0}' for sid '{1}'", ex.Message, sid));
            }
        }    

        /// <summary>
        /// Unboxes each element as a byte, so every element must be a byte, and then reinterprets
        /// it; values above 127 turn negative, for example 0xF4 becomes -12.
        /// </summary>
        static sbyte[] ConvertToSbyte(ArrayList list) 
        {
            sbyte[] sbytes = new sbyte[list.Count];

            for(int i = 0; i < list.Count; i++)
            {
                sbytes[i] = (sbyte)(byte)(list[i]);
            }

            return sbytes;
        }

        /// <summary>
        /// Decimal input is formatted as 12 hex digits, so "5" becomes "000000000005". If the
        /// string contains "0x", its first two characters are dropped and the next 12 characters
        /// are read as six hex pairs. Either way the bytes come out most significant first.
        /// </summary>
        static byte[] ConvertTo48bitBigEndian(string s)
        {
            byte[] fortyEightBit = new byte[6];

            string temp = string.Empty;

            if(s.IndexOf("0x") >= 0) 
            {
                temp = s.Substring(2, s.Length - 2);
            } 
            else 
            {
                ulong temp48bit = ulong.Parse(s);
                temp = string.Format("{0:X12}", temp48bit);
            }

            for(int i = 0; i < fortyEightBit.Length; i++) 
            {
                fortyEightBit[i] = 
                    byte.Parse(temp.Substring(2 * i, 2), NumberStyles.HexNumber);
            }

            return fortyEightBit;
        }

        /// <summary>
        /// Formats the value as 8 hex digits, most significant first, then reverses the bytes: 544
        /// becomes "00000220", which gives 00 00 02 20 and then 20 02 00 00.
        /// </summary>
        static byte[] ConvertTo32bitLittleEndian(string s)
        {
            uint temp32bit = uint.Parse(s);
            string temp = string.Format("{0:X8}", temp32bit);
            byte []thirtyTwoBit = new byte[4];

            for(int i = 0; i < thirtyTwoBit.Length; i++) 
            {
                thirtyTwoBit[i] = 
                    byte.Parse(temp.Substring(2 * i, 2), NumberStyles.HexNumber);
            }

            thirtyTwoBit = Reverse(thirtyTwoBit);

            return thirtyTwoBit;
        }

        /// <summary>
        /// Returns a new reversed array and leaves the argument unchanged.
        /// </summary>
        static byte[] Reverse (byte[] other)
        {
            byte[] tmp = new byte[other.Length];
            for(int index = 0; index < tmp.Length; index++) 
            {
                tmp[index] = other[tmp.Length - index - 1];
            } 

            return tmp;
        }

        const int SID_REVISION = 1;
    }
    
 
}
