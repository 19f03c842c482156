/*
 * Settings for one transformation, built from TransfomationParseInterim. An empty pattern becomes
 * .*, which matches any input, and ContentType is the only field that can change after
 * construction.
 */
using System.Xml.Xsl;
using System;
using System.Text.RegularExpressions;

namespace ModulaFLibrary
{
	public struct TransformationInfo {
		public readonly Regex CompiledRExp;
		public readonly string RExp;	
		public readonly string FileName;
		public string ContentType;
		public readonly int DivideLength;
		public readonly int DivideInvoke;
		public readonly bool isModuleExternal;
		public readonly bool ignoreShouldModule;
		public readonly bool ignoreMayModule;
		
		internal TransformationInfo(TransfomationParseInterim interim) {
			RExp = interim.RExp;
			if (interim.RExp == String.Empty) {
				CompiledRExp = new Regex(".*");
			} else {
				CompiledRExp = new Regex(interim.RExp);
			}
			FileName = interim.Filename;
			DivideLength = interim.DivideLength;
			DivideInvoke = interim.DivideInvoke;
			isModuleExternal = interim.isModuleExternal;
			ignoreShouldModule = interim.ignoreShouldModule;
			ignoreMayModule = interim.ignoreMayModule;
			
			ContentType = interim.ContentType;
		}
	}
}
