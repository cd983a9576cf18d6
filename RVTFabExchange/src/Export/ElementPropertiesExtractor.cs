/*
 * Writes an element's numeric parameters as real-valued properties into a bXML tree, converting
 * each value from Revit's internal units (feet, radians) into millimetres or inches, as chosen at
 * construction. Write creates one dimensions node under the given parent and fills it with the
 * element's own parameters first, then its type's parameters. Both passes go through
 * WritePropertySet, which scales each value by GetConversionFactor. The two factors are fixed in
 * the constructor and never change afterwards.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using bXMLManaged;

namespace RVTFabExchange.Export
{
	/// For extracting element properties.
	class ElementPropertiesExtractor
	{
		/// Cache Command data for graphics extraction
		ExternalCommandData commandData;

		/// Interface to native bxml writer
		bXMLWrapper bXMLWriter;

		/// <summary>
		/// Length factor taken from Constants for the chosen unit system; GetConversionFactor
		/// squares it for areas and cubes it for volumes.
		/// </summary>
		private readonly double conversionFactor;

		/// <summary>
		/// Factor for Number parameters: 25.4 in metric mode and 1 otherwise, so Number values are
		/// not scaled by the feet-based length factor.
		/// </summary>
		private readonly double altConversionFactor;

		/// <summary>
		/// Will extract properties and write to bxml
		/// </summary>
		/// <param name="cmdData"></param>
		/// <param name="writer"></param>
		/// <param name="UseMetric"></param>
		public ElementPropertiesExtractor(ExternalCommandData cmdData, bXMLWrapper writer, bool UseMetric)
		{
			commandData = cmdData;
			bXMLWriter = writer;
			conversionFactor = 1;
			if (UseMetric)
			{
				altConversionFactor = 25.4;
				conversionFactor = Constants.FeetToMillimeters;
			}
			else
			{
				altConversionFactor = 1;
				conversionFactor = Constants.FeetToInches;
			}
		}

		/// <summary>
		/// Loop over parameters and write the ones that we want
		/// </summary>
		/// <param name="parameters"></param>
		/// <param name="slx_root"></param>
		private void WritePropertySet(ParameterSet parameters, IntPtr slx_root)
		{
            foreach (Parameter parameter in parameters)
			{
				Definition parmDefinition = parameter.Definition;
				if (RevitUtils.IsWantedParameter(parmDefinition))
				{
					// skip certain parameters - like geometry
					switch(parameter.StorageType)
					{
						// Only Double storage is written; integer, string and element-id
						// parameters fall to the default case and produce no property.
						case StorageType.Double:
							double value = parameter.AsDouble();
							value = value * GetConversionFactor(parmDefinition.ParameterType);
							// The definition name becomes the property name; nothing here keeps
							// names unique within the node.
							string keyName = parameter.Definition.Name;

							// write property
							IntPtr SLXProperty = bXMLWriter.AddChildElement(slx_root, (int)enum_SLXType.property);
							bXMLWriter.SetTextAttribute(SLXProperty, (int)enum_SLXAttribute.name, keyName);
							bXMLWriter.SetTextAttribute(SLXProperty, (int)enum_SLXAttribute.type, "real");
							bXMLWriter.SetReal(SLXProperty, value);
							break;

						default:
							break;
					}
				}
			}
		}

		/// <summary>
		/// Write one element
		/// </summary>
		/// <param name="element"></param>
		/// <param name="slx_root"></param>
		/// <returns></returns>
		public bool Write(Element element, IntPtr slx_root)
		{
			ParameterSet parameters = element.Parameters;
			IntPtr SLXDimensions = bXMLWriter.AddChildElement(slx_root, (int)enum_SLXType.dimensions);
			bXMLWriter.SetTextAttribute(SLXDimensions, (int)enum_SLXAttribute.code, "Dimensions");
            
			if (!parameters.IsEmpty)
			{
				WritePropertySet(parameters, SLXDimensions);
			}
			// The type's parameters go into the same dimensions node as the instance's, so a name
			// present on both is written twice, with the instance value first.
			ParameterSet paramTypes = null;
			ElementId typeId = element.GetTypeId();
			// The type is fetched from the static ExportCmd.ActiveDocument; anything returned for
			// the id that is not an ElementType is ignored.
			Element type = ExportCmd.ActiveDocument.get_Element(typeId);
			if (type != null && type is ElementType)
			{
				paramTypes = type.Parameters;
			}

			if (paramTypes != null && !paramTypes.IsEmpty)
			{
				WritePropertySet(paramTypes, SLXDimensions);
			}
			// Always true; errors raised by the writer or the API are not caught here.
			return true;
		}

		/// <summary>
		/// Get the right conversion factor for certain types.
		/// </summary>
		private double GetConversionFactor(Autodesk.Revit.DB.ParameterType type)
		{
			// Any parameter type not listed below falls back to this length factor.
			double returnvalue = conversionFactor;
			switch (type) 
			{ 
			case Autodesk.Revit.DB.ParameterType.Number: 
			{ 
				returnvalue = altConversionFactor;                                                    
				break; 
			} 
			case Autodesk.Revit.DB.ParameterType.Angle: 
			{ 
				// Radians to degrees (180/π); the metric or imperial choice does not affect
				// angles.
				returnvalue = 57.29577951308232; 
				break; 
			}                                    
			case Autodesk.Revit.DB.ParameterType.Area: 
			case Autodesk.Revit.DB.ParameterType.HVACCrossSection: 
			{ 
				// Area scales with the square of the length factor: with a factor f, 2 square feet
				// becomes 2·f².
				returnvalue = Math.Pow(conversionFactor, 2); 
				break; 
			}                                    
			case Autodesk.Revit.DB.ParameterType.Length: 
			case Autodesk.Revit.DB.ParameterType.HVACDuctSize: 
			case Autodesk.Revit.DB.ParameterType.PipeSize: 
			{                                    
				returnvalue = conversionFactor; 
				break; 
			}                                    
			case Autodesk.Revit.DB.ParameterType.Volume: 
			case Autodesk.Revit.DB.ParameterType.PipingVolume: 
			{                                    
				// Volume scales with the cube of the length factor, so 1 cubic foot becomes f³.
				returnvalue = Math.Pow(conversionFactor, 3); 
				break; 
			}
			default:
						break;
			} 
			return returnvalue;
		}
	}
}
