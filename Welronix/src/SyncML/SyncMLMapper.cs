/*
 * Maps SyncML tag names to enum values and back through one WBXML SyncML code space built in the
 * static constructor; code page 0 serves SyncMLTag and its namespace, code page 1 serves
 * SyncMLMetaInf and its namespace.
 */
using System;
using Welronix.Wbxml.CodeSpaces;

namespace Welronix.SyncML
{
	internal class SyncMLMapper
	{
		private static Welronix.Wbxml.CodeSpaces.SyncML codeSpace;

		private SyncMLMapper()
		{
		}

		static SyncMLMapper()
		{
			codeSpace = new Welronix.Wbxml.CodeSpaces.SyncML();
		}

		/// <summary>
		/// The tag number is cast straight to the enum; SyncMLObject rejects the Unknown value.
		/// </summary>
		public static SyncMLTag TagFromString(string name)
		{
			return (SyncMLTag) codeSpace.GetCodePage(0).GetTag(name);
		}

		public static string StringFromTag(SyncMLTag tag)
		{
			return codeSpace.GetCodePage(0).GetToken((int) tag);
		}

		public static SyncMLMetaInf MetaInfFromString(string name)
		{
			return (SyncMLMetaInf) codeSpace.GetCodePage(1).GetTag(name);
		}

		public static string StringFromMetaInf(SyncMLMetaInf meta)
		{
			return codeSpace.GetCodePage(1).GetToken((int) meta);
		}

		public static String NameSpace
		{
			get { return codeSpace.GetCodePage(0).NameSpace; }
		}

		public static string MetaInfNameSpace
		{
			get { return codeSpace.GetCodePage(1).NameSpace; }
		}
	}
}
