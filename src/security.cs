using System;

namespace OmniaWCMService
{
	public class Security
	{
		public static string Crypt(string what)
		{
			return CryptOmnia(what);
		}

		/// <summary>
		/// XOR is its own inverse, so Decrypt and Crypt share one routine.
		/// </summary>
		public static string Decrypt(string what)
		{
			return CryptOmnia(what);
		}
	
		//*****************************************************************************************
		//Funzionamento : XOR dei caratteri, alternando 0x1A (posizioni pari) e 0x03 (posizioni dispari)
		//Input :
		//what : stringa da decriptare/criparare
		//Output :
		//stringa criptata/decriptata
		//*****************************************************************************************
		public static string CryptOmnia(string what)
		{
			if ((what == null) || (what.Length == 0))
				return what;

			// Input is trimmed before the XOR, so surrounding whitespace never reaches the result.
			what = what.Trim();
		
			char[] cBuffer = what.ToCharArray();

			for (int i = 0; i < what.Length; i += 2)
			{
				//cBuffer[i] decript/crypt	
				//cBuffer[i+1] decript/crypt
                cBuffer[i] = (char)(cBuffer[i] ^ Convert.ToChar(0x1A));  // 26 in notazione decimale
				if (i + 1 < what.Length)
					cBuffer[i + 1] = (char)(cBuffer[i + 1] ^ Convert.ToChar(0x03));         // 3
			}

			return new string(cBuffer);
		}
	}
}
