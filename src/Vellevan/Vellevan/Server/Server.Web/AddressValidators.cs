using System;
using System.Text.RegularExpressions;

using LandaLin.Core;
using LandaLin.Core.DataAccessServices;
using LandaLin.Core.Objects;

namespace Server.Web {
	/// <summary>
	/// Summary description for AddressValidators.
	/// </summary>
	public class AddressValidators {
		public AddressValidators() {
		}

		public static string PhoneFaxValidator(string countryCode, string fieldValue) {
			//allow international numbers
			return "";
		}

		public static string ZipCodeValidator(string countryCode, string fieldValue) {
			return "";
		}

		public static string FirstNameValidator(string fieldValue) {
			return "";
		}

		public static string LastNameValidator(string fieldValue) {
			return "";
		}

		public static string AddressValidator(string fieldValue) {
			return "";
		}

		public static string CityValidator(string fieldValue) {
			return "";
		}

		public static string CIDValidator(string fieldValue) {
			return "";
		}

		//Shipping labels are not needed since orders can ship to multiple addresses
		public static string ShippingLabelValidator(string fieldValue) {
			return "";
		}

		/// <summary>
		/// Returns "0", "1", "3" or "2" by length and prefix, and "0" when nothing matches. The
		/// checks run in order, so any 13-digit number returns "0" whatever its prefix. Example: a
		/// 16-digit number starting "6011" returns "2". cc must be non-null and non-empty.
		/// </summary>
		public static string GetCreditCardIssuer(string cc) {
			if ((cc.Substring(0,1) == "4" && cc.Length == 16) || cc.Length == 13)  //VISA
				return "0";
			else if (cc.Length == 16 && (cc.Substring(0,2) == "51" || cc.Substring(0, 2) == "52" || cc.Substring(0, 2) == "53" || cc.Substring(0, 2) == "54" || cc.Substring(0, 2) == "55"))  //MC
				return "1";
			else if (cc.Length == 15 && (cc.Substring(0,2) == "34" || cc.Substring(0, 2) == "37")) //AMEX
				return "3";
			else if (cc.Length == 16 && cc.Substring(0, 4) == "6011")  //DISC
				return "2";
			else
				return "0";
		}


		/// <summary>
		/// Returns null when the type is one of "0" to "3". fieldValue is not examined.
		/// </summary>
		public static string CreditCardValidator(string fieldValue, string type) {
			string message = null;

			switch (type) {
				case "0":
				case "1":
				case "2":
				case "3":
					break;
				default:
					message = "Invalid Card Type";
					break;
			}
			return message;
		}


		//REMOVES ALL BAD CHARS THAT MIGHT OR COULD BE USED TO SCREW WITH XML
		public static string RemoveBad(string strTemp) {
			//REMOVES ALL BAD CHARS THAT MIGHT OR COULD BE USED TO SCREW WITH XML
			string pattern = @"\<|\>|\""|\'|\%|\;|\)|\(|\&|\+";
			Regex regularExpressionObject = new Regex(pattern);

			// A null input is returned as null.
			if(strTemp != null)
				strTemp = regularExpressionObject.Replace(strTemp, "");

			//Then return it
			return strTemp;
		}

		//REMOVES ALL BAD CHARS THAT MIGHT OR COULD BE USED TO SCREW WITH XML
		public static string RemoveBadPhone(string strTemp) {
			//REMOVES ALL BAD CHARS THAT MIGHT OR COULD BE USED TO SCREW WITH XML
			string pattern = @"\<|\>|\""|\'|\%|\;|\&|";
			// This keeps parentheses and plus signs, which RemoveBad strips.
			Regex regularExpressionObject = new Regex(pattern);
			strTemp = regularExpressionObject.Replace(strTemp, "");

			//Then return it
			return strTemp;
		}

        /// <summary>
        /// "*" as the first state marks a country whose state is entered as free text.
        /// </summary>
        public static bool StatesNotValidated(string firstState)
        {
            return (firstState == "*");
        }
	}
}
