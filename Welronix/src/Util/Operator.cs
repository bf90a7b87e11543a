/*
 * Maps an IMSI to a country name using its first three digits, the mobile country code, with one
 * switch over string cases. Null or empty input returns "Unknown" before any slicing. A code that
 * has no case also falls through to "Unknown". A string shorter than three characters passes the
 * empty check but makes Substring throw ArgumentOutOfRangeException.
 */
using System;

namespace Welronix.Util
{
    public class Operator
    {
        public static String GetOperatorCountryName(String imsi)
        {
            // This is the fallback result for null, empty or unmatched input; every assignment is
            // a literal, so the method never returns null.
            string str = "Unknown";

            // Only null and the empty string are caught here. A one- or two-character string gets
            // past this check, and Substring(0, 3) then throws ArgumentOutOfRangeException.
            if (imsi == null || imsi.Equals(String.Empty))
            {
                return str;
            }
            // The first three characters are compared as an exact ordinal string, so
            // "310260000000000" selects "310". A leading space or sign gives an unmatched prefix
            // and "Unknown". Characters after the third are never read, so the rest of the IMSI
            // has no effect on the result.
            switch (imsi.Substring(0, 3))
            {
                // The 2xx cases cover Europe, along with Georgia, Armenia, Turkey, the Faroe
                // Islands and Greenland. Numbers in this range without a case, such as 203 or 205,
                // fall through to "Unknown".
                case "202":
                    {
                        str = "Greece";
                        break;
                    }
                case "204":
                    {
                        str = "Netherlands";
                        break;
                    }
                case "206":
                    {
                        str = "Belgium";
                        break;
                    }
                case "208":
                    {
                        str = "France";
                        break;
                    }
                case "212":
                    {
                        str = "Monaco";
                        break;
                    }
                case "213":
                    {
                        str = "Andorra";
                        break;
                    }
                case "214":
                    {
                        str = "Spain";
                        break;
                    }
                case "216":
                    {
                        str = "Hungary";
                        break;
                    }
                // 234 and 235 return the same name, so the result alone cannot show which code was
                // present.
                case "218":
                    {
                        str = "Bosnia and Herzegovina";
                        break;
                    }
                case "219":
                    {
                        str = "Croatia";
                        break;
                    }
                case "220":
                    {
                        // Some sovereign states carry a qualifier in parentheses, as here and for
                        // Montenegro under 297, so an exact comparison with the bare name will not
                        // match.
                        str = "Serbia (Republic of)";
                        break;
                    }
                case "222":
                    {
                        str = "Italy";
                        break;
                    }
                case "225":
                    {
                        str = "Vatican City State";
                        break;
                    }
                case "226":
                    {
                        str = "Romania";
                        break;
                    }
                case "228":
                    {
                        // Territories carry their sovereign state in parentheses, e.g. "Gibraltar
                        // (UK)", so a comparison with the plain territory name fails.
                        str = "Switzerland";
                        break;
                    }
                case "230":
                    {
                        str = "Czech Republic";
                        break;
                    }
                case "231":
                    {
                        str = "Slovakia";
                        break;
                    }
                case "232":
                    {
                        str = "Austria";
                        break;
                    }
                case "234":
                    {
                        str = "United Kingdom";
                        break;
                    }
                case "235":
                    {
                        str = "United Kingdom";
                        break;
                    }
                case "238":
                    {
                        str = "Denmark";
                        break;
                    }
                case "240":
                    {
                        str = "Sweden";
                        // The 3xx cases cover North America and the Caribbean; codes in this range
                        // without a case, such as 303 or 320, give "Unknown".
                        break;
                    }
                case "242":
                    {
                        str = "Norway";
                        break;
                    }
                case "244":
                    {
                        str = "Finland";
                        break;
                    }
                case "246":
                    {
                        str = "Lithuania";
                        break;
                    }
                case "247":
                    {
                        str = "Latvia";
                        break;
                    }
                case "248":
                    {
                        str = "Estonia";
                        break;
                    }
                case "250":
                    {
                        str = "Russian Federation";
                        break;
                    }
                case "255":
                    {
                        str = "Ukraine";
                        break;
                    }
                case "257":
                    {
                        str = "Belarus";
                        break;
                    }
                case "259":
                    {
                        str = "Moldova";
                        break;
                    }
                case "260":
                    {
                        str = "Poland";
                        break;
                    }
                case "262":
                    {
                        str = "Germany";
                        break;
                    }
                case "266":
                    {
                        str = "Gibraltar (UK)";
                        break;
                    }
                case "268":
                    {
                        str = "Portugal";
                        break;
                    }
                case "270":
                    {
                        str = "Luxembourg";
                        break;
                    }
                case "272":
                    {
                        str = "Ireland";
                        break;
                    }
                case "274":
                    {
                        str = "Iceland";
                        break;
                    }
                case "276":
                    {
                        str = "Albania";
                        break;
                    }
                case "278":
                    {
                        str = "Malta";
                        break;
                    }
                case "280":
                    {
                        str = "Cyprus";
                        break;
                    }
                case "282":
                    {
                        str = "Georgia";
                        break;
                    }
                // India has two codes, 404 and 405, with an identical result.
                case "283":
                    {
                        str = "Armenia";
                        break;
                    }
                case "284":
                    {
                        str = "Bulgaria";
                        break;
                    }
                case "286":
                    {
                        str = "Turkey";
                        break;
                    }
                case "288":
                    {
                        str = "Faroe Islands (Denmark)";
                        break;
                    }
                // The United Arab Emirates appear under three codes with three different strings:
                // plain here, and with "(Abu Dhabi)" and "(Dubai)" under 430 and 431. Grouping
                // results by country needs all three spellings.
                case "290":
                    {
                        str = "Greenland (Denmark)";
                        break;
                    }
                case "292":
                    {
                        str = "San Marino";
                        break;
                    }
                case "293":
                    {
                        str = "Slovenia";
                        break;
                    }
                case "294":
                    {
                        str = "Republic of Macedonia";
                        break;
                    }
                case "295":
                    {
                        str = "Liechtenstein";
                        break;
                    }
                case "297":
                    {
                        str = "Montenegro (Republic of)";
                        break;
                    }
                // Hong Kong and Macau carry "(PRC)", while 460 gives plain "China", so these are
                // three distinct results.
                case "302":
                    {
                        str = "Canada";
                        break;
                    }
                case "308":
                    {
                        str = "Saint Pierre and Miquelon (France)";
                        break;
                    }
                case "310":
                    {
                        str = "United States of America";
                        break;
                    }
                case "311":
                    {
                        str = "United States of America";
                        break;
                    }
                case "312":
                    {
                        str = "United States of America";
                        break;
                    }
                case "313":
                    {
                        str = "United States of America";
                        break;
                    }
                case "314":
                    {
                        str = "United States of America";
                        break;
                    }
                case "315":
                    {
                        str = "United States of America";
                        break;
                    }
                case "316":
                    {
                        str = "United States of America";
                        break;
                    }
                case "330":
                    {
                        str = "Puerto Rico (US)";
                        // The 5xx cases cover Southeast Asia, Australia, New Zealand and the
                        // Pacific islands.
                        break;
                    }
                case "332":
                    {
                        str = "United States Virgin Islands (US)";
                        break;
                    }
                case "334":
                    {
                        str = "Mexico";
                        break;
                    }
                case "338":
                    {
                        str = "Jamaica";
                        break;
                    }
                case "340":
                    {
                        str = "Guadeloupe/Martinique (France)";
                        break;
                    }
                case "342":
                    {
                        str = "Barbados";
                        break;
                    }
                case "344":
                    {
                        str = "Antigua and Barbuda";
                        break;
                    }
                // The US Pacific territories under 534, 535 and 544 each return their own name
                // with "(US)", not the "United States of America" of 310 to 316.
                case "346":
                    {
                        str = "Cayman Islands (UK)";
                        break;
                    }
                case "348":
                    {
                        str = "British Virgin Islands (UK)";
                        break;
                    }
                case "350":
                    {
                        str = "Bermuda (UK)";
                        break;
                    }
                case "352":
                    {
                        str = "Grenada";
                        break;
                    }
                case "354":
                    {
                        str = "Montserrat (UK)";
                        break;
                    }
                case "356":
                    {
                        str = "Saint Kitts and Nevis";
                        break;
                    }
                case "358":
                    {
                        str = "Saint Lucia";
                        break;
                    }
                case "360":
                    {
                        str = "Saint Vincent and the Grenadines";
                        break;
                    }
                case "362":
                    {
                        str = "Netherlands Antilles (Netherlands)";
                        break;
                    }
                case "363":
                    {
                        str = "Aruba (Netherlands)";
                        break;
                    }
                case "364":
                    {
                        str = "Bahamas";
                        break;
                    }
                case "365":
                    {
                        str = "Anguilla";
                        break;
                    }
                case "366":
                    {
                        str = "Dominica";
                        break;
                    }
                case "368":
                    {
                        str = "Cuba";
                        // The 6xx cases cover Africa. 644 and 656 have no case and give "Unknown".
                        break;
                    }
                case "370":
                    {
                        str = "Dominican Republic";
                        break;
                    }
                case "372":
                    {
                        str = "Haiti";
                        break;
                    }
                case "374":
                    {
                        str = "Trinidad and Tobago";
                        break;
                    }
                case "376":
                    {
                        str = "Turks and Caicos Islands (UK)";
                        break;
                    }
                case "400":
                    {
                        str = "Azerbaijani Republic";
                        break;
                    }
                case "401":
                    {
                        str = "Kazakhstan";
                        break;
                    }
                case "402":
                    {
                        str = "Bhutan";
                        break;
                    }
                case "404":
                    {
                        str = "India";
                        break;
                    }
                case "405":
                    {
                        str = "India";
                        break;
                    }
                case "410":
                    {
                        str = "Pakistan";
                        break;
                    }
                case "412":
                    {
                        str = "Afghanistan";
                        break;
                    }
                case "413":
                    {
                        str = "Sri Lanka";
                        break;
                    }
                case "414":
                    {
                        str = "Myanmar";
                        break;
                    }
                case "415":
                    {
                        str = "Lebanon";
                        break;
                    }
                case "416":
                    {
                        str = "Jordan";
                        break;
                    }
                case "417":
                    {
                        str = "Syria";
                        break;
                    }
                case "418":
                    {
                        str = "Iraq";
                        break;
                    }
                case "419":
                    {
                        str = "Kuwait";
                        break;
                    }
                case "420":
                    {
                        str = "Saudi Arabia";
                        break;
                    }
                case "421":
                    {
                        str = "Yemen";
                        break;
                    }
                case "422":
                    {
                        str = "Oman";
                        break;
                    }
                case "424":
                    {
                        str = "United Arab Emirates";
                        break;
                    }
                case "425":
                    {
                        str = "Israel";
                        break;
                    }
                case "426":
                    {
                        str = "Bahrain";
                        break;
                    }
                case "427":
                    {
                        str = "Qatar";
                        break;
                    }
                case "428":
                    {
                        str = "Mongolia";
                        break;
                    }
                case "429":
                    {
                        str = "Nepal";
                        break;
                    }
                case "430":
                    {
                        str = "United Arab Emirates (Abu Dhabi)";
                        break;
                    }
                case "431":
                    {
                        str = "United Arab Emirates (Dubai)";
                        break;
                    }
                case "432":
                    {
                        str = "Iran";
                        break;
                    }
                case "434":
                    {
                        str = "Uzbekistan";
                        break;
                    }
                case "436":
                    {
                        str = "Tajikistan";
                        break;
                    }
                case "437":
                    {
                        str = "Kyrgyz Republic";
                        break;
                    }
                case "438":
                    {
                        str = "Turkmenistan";
                        break;
                    }
                case "440":
                    {
                        str = "Japan";
                        break;
                    }
                case "441":
                    {
                        str = "Japan";
                        break;
                    }
                case "450":
                    {
                        str = "Korea, South";
                        break;
                    }
                case "452":
                    {
                        str = "Viet Nam";
                        break;
                    }
                case "454":
                    {
                        str = "Hong Kong (PRC)";
                        break;
                    }
                case "455":
                    {
                        str = "Macau (PRC)";
                        break;
                    }
                case "456":
                    {
                        str = "Cambodia";
                        break;
                    }
                case "457":
                    {
                        str = "Laos";
                        break;
                    }
                case "460":
                    {
                        str = "China";
                        break;
                    }
                case "466":
                    {
                        str = "Taiwan";
                        break;
                    }
                case "467":
                    {
                        str = "Korea, North";
                        break;
                    }
                case "470":
                    {
                        str = "Bangladesh";
                        break;
                    }
                case "472":
                    {
                        str = "Maldives";
                        break;
                    }
                case "502":
                    {
                        str = "Malaysia";
                        break;
                    }
                case "505":
                    {
                        str = "Australia";
                        break;
                    }
                case "510":
                    {
                        str = "Indonesia";
                        break;
                    }
                case "514":
                    {
                        str = "East Timor";
                        break;
                    }
                case "515":
                    {
                        str = "Philippines";
                        break;
                    }
                case "520":
                    {
                        str = "Thailand";
                        break;
                    }
                case "525":
                    {
                        str = "Singapore";
                        break;
                    }
                case "528":
                    {
                        str = "Brunei Darussalam";
                        break;
                    }
                case "530":
                    {
                        str = "New Zealand";
                        break;
                    }
                case "534":
                    {
                        str = "Northern Mariana Islands (US)";
                        break;
                    }
                case "535":
                    {
                        str = "Guam (US)";
                        break;
                    }
                case "536":
                    {
                        str = "Nauru";
                        break;
                    }
                case "537":
                    {
                        str = "Papua New Guinea";
                        break;
                    }
                case "539":
                    {
                        str = "Tonga";
                        break;
                    }
                case "540":
                    {
                        str = "Solomon Islands";
                        break;
                    }
                case "541":
                    {
                        str = "Vanuatu";
                        break;
                    }
                case "542":
                    {
                        str = "Fiji";
                        break;
                    }
                case "543":
                    {
                        str = "Wallis and Futuna (France)";
                        break;
                    }
                case "544":
                    {
                        str = "American Samoa (US)";
                        break;
                    }
                case "545":
                    {
                        str = "Kiribati";
                        break;
                    }
                case "546":
                    {
                        str = "New Caledonia (France)";
                        break;
                    }
                case "547":
                    {
                        str = "French Polynesia (France)";
                        break;
                    }
                case "548":
                    {
                        str = "Cook Islands (NZ)";
                        break;
                    }
                case "549":
                    {
                        str = "Samoa";
                        break;
                    }
                case "550":
                    {
                        str = "Federated States of Micronesia";
                        break;
                    }
                case "551":
                    {
                        str = "Marshall Islands";
                        break;
                    }
                case "552":
                    {
                        str = "Palau";
                        break;
                    }
                case "602":
                    {
                        str = "Egypt";
                        break;
                    }
                case "603":
                    {
                        str = "Algeria";
                        break;
                    }
                case "604":
                    {
                        str = "Morocco";
                        break;
                    }
                case "605":
                    {
                        str = "Tunisia";
                        break;
                    }
                case "606":
                    {
                        str = "Libya";
                        break;
                    }
                case "607":
                    {
                        str = "Gambia";
                        break;
                    }
                case "608":
                    {
                        str = "Senegal";
                        break;
                    }
                case "609":
                    {
                        str = "Mauritania";
                        break;
                    }
                case "610":
                    {
                        str = "Mali";
                        break;
                    }
                case "611":
                    {
                        str = "Guinea";
                        break;
                    }
                case "612":
                    {
                        // This name and a few others (São Tomé and Príncipe, Réunion, Perú)
                        // contain non-ASCII letters. The source file must be saved in an encoding
                        // that keeps them, and an ASCII spelling such as "Peru" will not compare
                        // equal to the result.
                        str = "Côte d'Ivoire";
                        break;
                    }
                case "613":
                    {
                        str = "Burkina Faso";
                        break;
                    }
                case "614":
                    {
                        str = "Niger";
                        break;
                    }
                case "615":
                    {
                        // Several entries use formal names ("Togolese Republic", "Gabonese
                        // Republic", "Rwandese Republic", "Argentine Republic") rather than short
                        // forms, which matters for any exact string comparison on the result.
                        str = "Togolese Republic";
                        break;
                    }
                case "616":
                    {
                        str = "Benin";
                        break;
                    }
                case "617":
                    {
                        str = "Mauritius";
                        break;
                    }
                case "618":
                    {
                        str = "Liberia";
                        break;
                    }
                case "619":
                    {
                        str = "Sierra Leone";
                        break;
                    }
                case "620":
                    {
                        str = "Ghana";
                        break;
                    }
                case "621":
                    {
                        str = "Nigeria";
                        break;
                    }
                case "622":
                    {
                        str = "Chad";
                        break;
                    }
                case "623":
                    {
                        str = "Central African Republic";
                        break;
                    }
                case "624":
                    {
                        str = "Cameroon";
                        break;
                    }
                case "625":
                    {
                        str = "Cape Verde";
                        break;
                    }
                case "626":
                    {
                        str = "São Tomé and Príncipe";
                        break;
                    }
                case "627":
                    {
                        str = "Equatorial Guinea";
                        break;
                    }
                case "628":
                    {
                        str = "Gabonese Republic";
                        break;
                    }
                case "629":
                    {
                        str = "Republic of the Congo";
                        break;
                    }
                case "630":
                    {
                        str = "Democratic Republic of the Congo";
                        break;
                    }
                case "631":
                    {
                        str = "Angola";
                        break;
                    }
                case "632":
                    {
                        str = "Guinea-Bissau";
                        break;
                    }
                case "633":
                    {
                        str = "Seychelles";
                        break;
                    }
                case "634":
                    {
                        str = "Sudan";
                        break;
                    }
                case "635":
                    {
                        str = "Rwandese Republic";
                        break;
                    }
                case "636":
                    {
                        str = "Ethiopia";
                        break;
                    }
                case "637":
                    {
                        str = "Somalia";
                        break;
                    }
                case "638":
                    {
                        str = "Djibouti";
                        break;
                    }
                case "639":
                    {
                        str = "Kenya";
                        break;
                    }
                case "640":
                    {
                        str = "Tanzania";
                        break;
                    }
                case "641":
                    {
                        str = "Uganda";
                        break;
                    }
                case "642":
                    {
                        str = "Burundi";
                        break;
                    }
                case "643":
                    {
                        str = "Mozambique";
                        break;
                    }
                case "645":
                    {
                        str = "Zambia";
                        break;
                    }
                case "646":
                    {
                        str = "Madagascar";
                        break;
                    }
                case "647":
                    {
                        str = "Réunion (France)";
                        break;
                    }
                case "648":
                    {
                        str = "Zimbabwe";
                        break;
                    }
                case "649":
                    {
                        str = "Namibia";
                        break;
                    }
                case "650":
                    {
                        str = "Malawi";
                        break;
                    }
                case "651":
                    {
                        str = "Lesotho";
                        break;
                    }
                case "652":
                    {
                        str = "Botswana";
                        break;
                    }
                case "653":
                    {
                        str = "Swaziland";
                        break;
                    }
                case "654":
                    {
                        str = "Comoros";
                        break;
                    }
                case "655":
                    {
                        str = "South Africa";
                        break;
                    }
                case "657":
                    {
                        str = "Eritrea";
                        break;
                    }
                case "702":
                    {
                        // The 7xx cases cover Central and South America. 748 is the highest case
                        // and 202 the lowest, so 749 upward, 200 and 201, and any code starting
                        // with 0, 1, 8 or 9 return "Unknown".
                        str = "Belize";
                        break;
                    }
                case "704":
                    {
                        str = "Guatemala";
                        break;
                    }
                case "706":
                    {
                        str = "El Salvador";
                        break;
                    }
                case "708":
                    {
                        str = "Honduras";
                        break;
                    }
                case "710":
                    {
                        str = "Nicaragua";
                        break;
                    }
                case "712":
                    {
                        str = "Costa Rica";
                        break;
                    }
                case "714":
                    {
                        str = "Panama";
                        break;
                    }
                case "716":
                    {
                        str = "Perú";
                        break;
                    }
                case "722":
                    {
                        str = "Argentine Republic";
                        break;
                    }
                case "724":
                    {
                        str = "Brazil";
                        break;
                    }
                case "730":
                    {
                        str = "Chile";
                        break;
                    }
                case "732":
                    {
                        str = "Colombia";
                        break;
                    }
                case "734":
                    {
                        str = "Venezuela";
                        break;
                    }
                case "736":
                    {
                        str = "Bolivia";
                        break;
                    }
                case "738":
                    {
                        str = "Guyana";
                        break;
                    }
                case "740":
                    {
                        str = "Ecuador";
                        break;
                    }
                case "742":
                    {
                        str = "French Guiana (France)";
                        break;
                    }
                case "744":
                    {
                        str = "Paraguay";
                        break;
                    }
                case "746":
                    {
                        str = "Suriname";
                        break;
                    }
                case "748":
                    {
                        str = "Uruguay";
                        break;
                    }
            }
            // Every path ends here except the early return for null or empty input and an
            // exception from Substring.
            return str;
        }
    }
}
