/*
 * Looks up product label templates by code and builds printer commands from label data, given
 * either as an object or as JSON. The JSON path parses first and then hands off to the object
 * path. That path checks the runtime, then the data, then the template code, and returns the error
 * code of the first check that fails. Templates are registered once, in the constructor.
 */
using System;
using System.Collections.Generic;

namespace DalraRa
{
    internal sealed class LabelTemplateService
    {
        private readonly Dictionary<string, ILabelTemplate<ProductLabelData>> productTemplates;

        internal LabelTemplateService()
        {
            // Keys ignore case, so a request for "d001" finds the template registered under
            // "D001".
            productTemplates = new Dictionary<string, ILabelTemplate<ProductLabelData>>(StringComparer.OrdinalIgnoreCase);
            Register(new TscProductLabelTemplate("D001", "예시상사"));
            Register(new D002LabelTemplate());
        }

        internal bool TryBuildProductLabel(
            string templateCode,
            ProductLabelData data,
            ITscLabelCommandRuntime runtime,
            out LabelPrinterTemplateBuildResult result,
            out string errorCode)
        {
            // The runtime check comes first, so a call with no runtime and null data reports
            // PRINTER_NOT_FOUND rather than INVALID_DATA.
            if (runtime == null)
            {
                result = LabelPrinterTemplateBuildResult.Empty;
                errorCode = "PRINTER_NOT_FOUND";
                return false;
            }

            if (data == null)
            {
                result = LabelPrinterTemplateBuildResult.Empty;
                errorCode = "INVALID_DATA";
                return false;
            }

            // A null code becomes empty and surrounding spaces are trimmed, so " D001 " still
            // matches, and a null key, which would make TryGetValue throw, never reaches the
            // dictionary.
            if (!productTemplates.TryGetValue((templateCode ?? string.Empty).Trim(), out var template))
            {
                result = LabelPrinterTemplateBuildResult.Empty;
                errorCode = "TEMPLATE_NOT_FOUND";
                return false;
            }

            result = template.Build(data, runtime);
            errorCode = string.Empty;
            return true;
        }

        internal bool TryBuildProductLabelFromJson(
            string templateCode,
            string payloadJson,
            ITscLabelCommandRuntime runtime,
            out LabelPrinterTemplateBuildResult result,
            out string errorCode)
        {
            if (!ProductLabelData.TryParseJson(payloadJson, out var data))
            {
                result = LabelPrinterTemplateBuildResult.Empty;
                errorCode = "INVALID_DATA";
                return false;
            }

            return TryBuildProductLabel(templateCode, data, runtime, out result, out errorCode);
        }

        private void Register(ILabelTemplate<ProductLabelData> template)
        {
            // Indexer assignment lets a later template with the same code replace an earlier one
            // instead of throwing.
            productTemplates[template.TemplateCode] = template;
        }
    }
}
