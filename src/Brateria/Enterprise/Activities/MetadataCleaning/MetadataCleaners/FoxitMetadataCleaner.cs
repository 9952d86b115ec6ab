/*
 * Cleans PDF files in two passes. First, the Foxit SDK loads the document and removes or disables
 * annotations according to the settings; in Clean it also rewrites Producer, keywords and custom
 * metadata keys before saving to the output path. Then the saved file is reread as Latin-1 text,
 * and link-action and annotation literal-string payloads that look like email data are overwritten
 * with spaces in place. Both public entry points hold one static lock around the Foxit work, but
 * the byte-level pass runs after the lock is released. If writing, reopening or rescanning fails,
 * the byte pass restores the saved bytes and throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using foxit.common;
using foxit.pdf;
using foxit.pdf.annots;

namespace Brateria.Enterprise.Activities.MetadataCleaning.MetadataCleaners {
    internal class FoxitMetadataCleaner {
        /// <summary>
        /// Static, so every instance shares it and only one thread at a time loads, edits or saves
        /// through Foxit; the byte-level rewrite of the output file happens outside it.
        /// </summary>
        private static readonly object _metadataLock = new();
        private static readonly Regex EmailAddressRegex = new Regex(@"[A-Z0-9._%+\-]{4,}@[A-Z]{3,}\.[A-Z]{2,3}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts shorter addresses only after a URL or URI label, with digits and hyphens allowed
        /// in the domain, e.g. "URI: ab@x-y.io".
        /// </summary>
        private static readonly Regex UriContextEmailRegex = new Regex(@"\b(?:URL|URI)\b\s*:?\s*[A-Z0-9._%+\-]{2,}@[A-Z0-9\-]{2,}\.[A-Z]{2,3}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex MailtoPayloadRegex = new Regex(@"^\s*mailto:", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex MailtoEmailExtractRegex = new Regex(@"(?i)mailto:\s*(?<addr>[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,})", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures the literal-string value of a /URI or /JS entry, skipping backslash escapes so
        /// an escaped parenthesis does not end it; the value group's Index and Length point
        /// straight into the file text.
        /// </summary>
        private static readonly Regex LinkActionLiteralStringRegex = new Regex(@"/(?<key>URI|JS)\((?<value>(?:\\.|[^)])*)\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Same capture for annotation text entries; used only when annotations are being removed.
        /// </summary>
        private static readonly Regex AnnotationLiteralStringRegex = new Regex(@"/(?<key>Contents|T|Subj|NM|TU)\((?<value>(?:\\.|[^)])*)\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the page count read before any cleaning; the output is saved inside the lock and
        /// then sanitized, so an exception can still follow a successful Foxit save.
        /// </summary>
        public int Clean(string filePath, string outputPath, DaltaRo.Settings.MetadataCleaningSettings settings, List<string> removalPatterns, List<string> exclusionPatterns, ConcurrentBag<string> log) {
            int pages;
            lock (_metadataLock) {
                using (PDFDoc doc = new PDFDoc(filePath)) {
                    doc.Load(null);
                    pages = doc.GetPageCount();
                    CleanAnnotations(doc, settings);
                    using (foxit.pdf.Metadata metadata = new foxit.pdf.Metadata(doc)) {
                        // Producer, keywords and custom keys are only edited when the document
                        // already carries metadata.
                        if (!metadata.IsEmpty()) {
                            WStringArray producers = new WStringArray();
                            producers.Add(settings.ProducerAlt);
                            metadata.SetValues("Producer", producers);

                            if (settings.IsCleanKeywords == DaltaRo.Settings.CleaningConditions.CleanAlways) {
                                WStringArray keywords = metadata.GetValues("Keywords");
                                for (uint k = 0; k < keywords.GetSize(); k++) {
                                    var keyword = keywords.GetAt(k);
                                    if (!string.IsNullOrWhiteSpace(keyword)) {
                                        log.Add("Keywords");
                                        WStringArray emptyKeywords = new WStringArray();
                                        emptyKeywords.Add("");
                                        metadata.SetValues("Keywords", emptyKeywords);
                                        // One non-blank keyword is enough to log "Keywords" once
                                        // and replace the whole Keywords value; the break stops
                                        // repeat logging for the same document.
                                        break;
                                    }
                                }
                            }

                            if (settings.IsCleanCustomProperties == DaltaRo.Settings.CleaningConditions.CleanAlways) {

                                var customerKeysToKeep = new List<string>{"lang", "format", "Date", "part", "DocumentID", "InstanceID", "OriginalDocumentID", "WebStatement", "Producer", "PDFVersion", "SourceModified", "Taal"};

                                WStringArray customerKeys = metadata.GetCustomerKeys();
                                for (uint k = 0; k < customerKeys.GetSize(); k++) {
                                    // A key is kept when it contains any listed entry as a
                                    // case-insensitive substring, so "xmp:CreateDate" survives
                                    // through "Date".
                                    if (!customerKeysToKeep.Any(p => customerKeys.GetAt(k).Contains(p, StringComparison.OrdinalIgnoreCase))) {
                                        metadata.RemoveCustomerKey(customerKeys.GetAt(k));
                                    }
                                }
                            }

                        }
                    }
                    doc.SaveAs(outputPath, 18);
                }
            }
            SanitizeResidualEmailPayloads(outputPath, settings);

            return pages;
        }

        /// <summary>
        /// Same annotation pass and byte-level sanitizing as Clean, but with no metadata edits,
        /// logging or page count.
        /// </summary>
        public void PrepareForAsposeCleaning(string filePath, string outputPath, DaltaRo.Settings.MetadataCleaningSettings settings) {
            lock (_metadataLock) {
                using (PDFDoc doc = new PDFDoc(filePath)) {
                    doc.Load(null);
                    CleanAnnotations(doc, settings);
                    doc.SaveAs(outputPath, 18);
                }
            }
            SanitizeResidualEmailPayloads(outputPath, settings);
        }

        private static void CleanAnnotations(PDFDoc doc, DaltaRo.Settings.MetadataCleaningSettings settings) {
            // When none of the three flags asks for annotation changes, pages are not visited at
            // all.
            if (!settings.IsDisableHyperlinks && !settings.IsRemoveAnnotations && !settings.IsRemoveEmbeddedFiles) {
                return;
            }

            for (int pageIndex = 0; pageIndex < doc.GetPageCount(); pageIndex++) {
                using (PDFPage page = doc.GetPage(pageIndex)) {
                    // Walks from the last index down so a removal does not shift the indices still
                    // to be visited.
                    for (int annotationIndex = page.GetAnnotCount() - 1; annotationIndex >= 0; annotationIndex--) {
                        using (Annot annotation = page.GetAnnot(annotationIndex)) {
                            switch (annotation.GetType()) {
                                // With only IsDisableHyperlinks set, the link stays on the page
                                // without its action; with IsRemoveAnnotations it is removed as
                                // well.
                                case Annot.Type.e_Link:
                                    if (settings.IsDisableHyperlinks) {
                                        using (Link link = new Link(annotation)) {
                                            link.RemoveAction();
                                        }
                                    }

                                    if (settings.IsRemoveAnnotations) {
                                        TryRemoveAnnotation(page, annotation);
                                    }
                                    break;

                                // Attachments are removed when either embedded-file removal or
                                // general annotation removal is on.
                                case Annot.Type.e_FileAttachment:
                                    if (settings.IsRemoveEmbeddedFiles || settings.IsRemoveAnnotations) {
                                        TryRemoveAnnotation(page, annotation);
                                    }
                                    break;

                                default:
                                    if (settings.IsRemoveAnnotations) {
                                        TryRemoveAnnotation(page, annotation);
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Latin-1 maps each byte to exactly one char and back, so blanking overwrites bytes one
        /// for one, keeping the file length and every byte offset the PDF cross-reference relies
        /// on.
        /// </summary>
        private static void SanitizeResidualEmailPayloads(string filePath, DaltaRo.Settings.MetadataCleaningSettings settings) {
            if (!settings.IsDisableHyperlinks && !settings.IsRemoveAnnotations) {
                return;
            }

            byte[] originalBytes = File.ReadAllBytes(filePath);
            string content = Encoding.Latin1.GetString(originalBytes);
            // Regexes always run against the untouched content while edits go to this copy, so
            // blanking one payload never changes what a later pass matches.
            var sanitized = content.ToCharArray();
            bool sanitizedAny = false;

            // Collect email addresses from mailto: hrefs before sanitizing, so their
            // plain text occurrences can be blanked as well.
            var foundEmails = CollectMailtoAddresses(content);

            if (settings.IsDisableHyperlinks || settings.IsRemoveAnnotations) {
                sanitizedAny |= BlankLiteralStringPayloadsContainingEmails(content, sanitized, LinkActionLiteralStringRegex);
            }

            if (settings.IsRemoveAnnotations) {
                sanitizedAny |= BlankLiteralStringPayloadsContainingEmails(content, sanitized, AnnotationLiteralStringRegex);
            }

            // Remove plain text occurrences of any email address found in mailto: hrefs.
            foreach (var email in foundEmails) {
                sanitizedAny |= BlankAllOccurrences(content, sanitized, email);
            }

            // Nothing was blanked, so the file is left exactly as saved.
            if (!sanitizedAny) {
                return;
            }

            byte[] sanitizedBytes = Encoding.Latin1.GetBytes(sanitized);

            try {
                File.WriteAllBytes(filePath, sanitizedBytes);
                // The rewritten file must open in both Foxit and Aspose and pass the rescan; any
                // failure restores the original bytes and rethrows wrapped.
                ValidatePdfReadable(filePath);

                if (ContainsResidualPlainTextEmails(Encoding.Latin1.GetString(File.ReadAllBytes(filePath)), settings)) {
                    throw new InvalidOperationException("Residual plain-text email data remained in link or annotation payloads after sanitization.");
                }
            } catch (Exception ex) {
                File.WriteAllBytes(filePath, originalBytes);
                throw new InvalidOperationException("Failed to safely sanitize residual plain-text email data in PDF link or annotation payloads. The document was restored and must be handled as an error.", ex);
            }
        }

        private static HashSet<string> CollectMailtoAddresses(string content) {
            var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Match payloadMatch in LinkActionLiteralStringRegex.Matches(content)) {
                var payload = payloadMatch.Groups["value"].Value;
                foreach (Match emailMatch in MailtoEmailExtractRegex.Matches(payload)) {
                    var addr = emailMatch.Groups["addr"].Value.Trim();
                    if (!string.IsNullOrEmpty(addr)) {
                        results.Add(addr);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Blanks every occurrence of <paramref name="email"/> in <paramref name="content"/>.
        /// </summary>
        private static bool BlankAllOccurrences(string content, char[] sanitized, string email) {
            bool changed = false;
            int searchFrom = 0;
            while (true) {
                int idx = content.IndexOf(email, searchFrom, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) break;
                // A match already starting with a space was blanked by an earlier pass, e.g.
                // inside a /URI value, and does not count as a change.
                if (sanitized[idx] != ' ') {
                    for (int i = idx; i < idx + email.Length; i++) {
                        sanitized[i] = ' ';
                    }
                    changed = true;
                }
                // Resumes after the match, so overlapping occurrences are not revisited.
                searchFrom = idx + email.Length;
            }
            return changed;
        }

        /// <summary>
        /// Blanks only the text between the parentheses, leaving the key and parentheses so the
        /// entry stays present with an all-space value.
        /// </summary>
        private static bool BlankLiteralStringPayloadsContainingEmails(string content, char[] sanitized, Regex payloadRegex) {
            bool changed = false;
            foreach (Match match in payloadRegex.Matches(content)) {
                Group payloadGroup = match.Groups["value"];
                if (!payloadGroup.Success || !ShouldSanitizePayload(payloadGroup.Value)) {
                    continue;
                }

                for (int i = payloadGroup.Index; i < payloadGroup.Index + payloadGroup.Length; i++) {
                    sanitized[i] = ' ';
                }

                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Applies the same regexes and ShouldSanitizePayload test to the rewritten file; an
        /// all-space value fails every pattern, so true means an email-like value is still present.
        /// </summary>
        private static bool ContainsResidualPlainTextEmails(string content, DaltaRo.Settings.MetadataCleaningSettings settings) {
            if (settings.IsDisableHyperlinks || settings.IsRemoveAnnotations) {
                foreach (Match match in LinkActionLiteralStringRegex.Matches(content)) {
                    if (ShouldSanitizePayload(match.Groups["value"].Value)) {
                        return true;
                    }
                }
            }

            if (settings.IsRemoveAnnotations) {
                foreach (Match match in AnnotationLiteralStringRegex.Matches(content)) {
                    if (ShouldSanitizePayload(match.Groups["value"].Value)) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A payload qualifies if it starts with mailto: after optional whitespace, or contains an
        /// address matched by either email pattern.
        /// </summary>
        private static bool ShouldSanitizePayload(string payload) {
            return MailtoPayloadRegex.IsMatch(payload)
                || EmailAddressRegex.IsMatch(payload)
                || UriContextEmailRegex.IsMatch(payload);
        }

        /// <summary>
        /// Exceptions from the SDK are discarded, so an annotation that cannot be removed stays on
        /// the page and the loop continues.
        /// </summary>
        private static void TryRemoveAnnotation(PDFPage page, Annot annotation) {
            try {
                page.RemoveAnnot(annotation);
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Opening the file and reading its page count in both libraries is the check; a load
        /// failure throws, and the caller turns that into a restore of the original bytes.
        /// </summary>
        private static void ValidatePdfReadable(string filePath) {
            using (PDFDoc foxitDoc = new PDFDoc(filePath)) {
                foxitDoc.Load(null);
                foxitDoc.GetPageCount();
            }

            using (var asposeDoc = new Aspose.Pdf.Document(filePath)) {
                _ = asposeDoc.Pages.Count;
            }
        }
    }
}
