/*
 * Resolves a link target for a text range held as a COM object. Link settings on the range itself
 * are consulted first. If that lookup reports failure, a hyperlinks collection is located and each
 * entry is checked in turn: first its display text is compared with the range's text, then the
 * code checks whether the range lies inside the hyperlink's span. The first entry that passes
 * either test supplies the result. An exception outside the per-entry guards ends the search with
 * false.
 */
using System;
using Microsoft.Office.Core;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private bool TryGetHyperlinkUrlFromRangeObject(dynamic range, out string url)
        {
            // The url is reset up front so the early false returns hand back null.
            url = null;
            if (range == null)
            {
                return false;
            }

            try
            {
                // When this read reports success, its url decides the outcome even if blank; the
                // collection scan runs only when it reports failure.
                if (TryGetHyperlinkUrlFromActionSettings(range, out url))
                {
                    return !string.IsNullOrWhiteSpace(url);
                }

                dynamic collection = FindHyperlinksCollection(range);
                if (collection == null)
                {
                    return false;
                }

                string rangeText = string.Empty;
                // Only a typed TextRange2 enables the positional containment test below, while a
                // purely dynamic range can still match by display text.
                var textRange = range as TextRange2;
                if (textRange != null)
                {
                    rangeText = ReadRangeTextSafe(textRange);
                }
                else
                {
                    rangeText = ReadRangeTextDynamic(range);
                }
                int count = SafeToInt(collection.Count);
                // COM collections are indexed from 1, so the loop runs through Count inclusive,
                // and an entry that cannot be fetched is skipped rather than ending the scan.
                for (int i = 1; i <= count; i++)
                {
                    dynamic hyperlink = null;
                    try
                    {
                        hyperlink = collection[i];
                    }
                    catch
                    {
                        hyperlink = null;
                    }

                    if (hyperlink == null)
                    {
                        continue;
                    }

                    var address = Convert.ToString(hyperlink.Address) ?? string.Empty;
                    var subAddress = Convert.ToString(hyperlink.SubAddress) ?? string.Empty;
                    // Address wins, SubAddress is used only when Address is blank, and entries
                    // with neither are ignored.
                    var candidate = !string.IsNullOrWhiteSpace(address) ? address.Trim() : subAddress.Trim();
                    if (string.IsNullOrWhiteSpace(candidate))
                    {
                        continue;
                    }

                    try
                    {
                        var displayText = Convert.ToString(hyperlink.TextToDisplay) ?? string.Empty;
                        // The comparison is exact and ordinal, so any case or whitespace
                        // difference fails it, and blank range text disables this test entirely.
                        if (!string.IsNullOrWhiteSpace(rangeText)
                            && string.Equals(displayText, rangeText, StringComparison.Ordinal))
                        {
                            url = candidate;
                            return true;
                        }
                    }
                    catch
                    {
                        // Continue to fallback reads below.
                    }

                    try
                    {
                        dynamic hyperlinkRange = hyperlink.Range;
                        if (hyperlinkRange != null && textRange != null)
                        {
                            int hyperlinkStart = SafeToInt(hyperlinkRange.Start);
                            int hyperlinkLength = SafeToInt(hyperlinkRange.Length);
                            int rangeStart = SafeToInt(textRange.Start);
                            int rangeLength = SafeToInt(textRange.Length);
                            // For example, a hyperlink at Start 10 with Length 5 ends before 15,
                            // and a range at Start 11 with Length 3 gives 11 + 3 = 14 <= 15, so it
                            // matches; a non-positive start or an empty range is rejected.
                            if (hyperlinkStart > 0
                                && rangeStart > 0
                                && rangeLength > 0
                                && rangeStart >= hyperlinkStart
                                && rangeStart + rangeLength <= hyperlinkStart + hyperlinkLength)
                            {
                                url = candidate;
                                return true;
                            }
                        }
                    }
                    catch
                    {
                        // Skip candidates whose range cannot be read.
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
