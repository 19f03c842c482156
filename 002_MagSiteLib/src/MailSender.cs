/*
 * Builds a plain-text email, with optional file attachments, and sends it over SMTP with MailKit,
 * optionally logging in to a POP3 server first. If the recipient, sender or SMTP host is a
 * disabled value, or the port is 0, Send returns silently without sending. A disabled credential
 * just turns off the matching authentication step. The SectionDef overload takes the server
 * settings from a definition object. Attachment streams are opened while the message is built and
 * are disposed in a finally block once sending ends or fails.
 */
using System;
using System.Collections.Generic;
using MimeKit;
using MailKit.Security;
using MailKit.Net.Smtp;
using System.IO;

namespace MagSiteLib
{
    public class MailSender
    {
        /// <summary>
        /// Each value is trimmed before the checks, so " * " and "  " count as disabled just like
        /// "*" and "".
        /// </summary>
        private static bool isDisable(string s) {
            if (s == null) return true;
            if (s.Trim() == "") return true;
            if (s.Trim() == "*") return true;
            if (s.Trim() == "nobody@nowhere") return true;
            return false;
        }

        public static void Send(string sendto, string sendfrom, string subject, string body,
                                string[] attachFileNames,
                                string smtpServerHostName, int smtpPort, string smtpUserId, string smtpUserPassword,
                                string popServerHostName, int popPort, string popUserId, string popUserPassword) {

            if (isDisable(sendto)) return;
            if (isDisable(sendfrom)) return;
            if (isDisable(smtpServerHostName)) return;
            if (smtpPort == 0) return;

            bool smtpAuthFlag = (!isDisable(smtpUserId) && !isDisable(smtpUserPassword));
            // POP login needs all four POP settings; if any is disabled or the port is 0, the
            // login is skipped without any error.
            bool popAuthFlag = (!isDisable(popServerHostName) && popPort != 0 && !isDisable(popUserId) && !isDisable(popUserPassword));

            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(sendfrom));
            message.To.Add(MailboxAddress.Parse(sendto));
            message.Subject = subject;

            List<Stream> streams = new List<Stream>();
            try {
                // attachFileNames must not be null. An empty array gives a single text/plain body
                // instead of a multipart container.
                if (attachFileNames.Length==0) {
                    message.Body = new TextPart("plain") {
                        Text = body
                    };
                } else {
                    // Create the multipart/mixed container to hold the message text and the
                    // file attachments.
                    var multipart = new Multipart();

                    multipart.Add(new TextPart("plain") {
                        Text = body
                    });

                    // now create the attachment, using the same Multipart object
                    foreach (string fileName in attachFileNames) {
                        // OpenRead throws if a file is missing, which aborts before any server
                        // connection. Streams already opened are still in the list, so the finally
                        // block closes them.
                        var stream = System.IO.File.OpenRead(fileName);
                        streams.Add(stream);

                        var attachment = new MimePart {
                            Content = new MimeContent(stream, ContentEncoding.Default),
                            ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                            ContentTransferEncoding = ContentEncoding.Base64,
                            FileName = Path.GetFileName(fileName)
                        };

                        multipart.Add(attachment);
                    }

                    // now set the multipart/mixed as the message body
                    message.Body = multipart;
                }

                // Connects over SSL, authenticates and disconnects without reading any mail, and
                // this happens before the SMTP session is opened.
                if (popAuthFlag) {
                    using (var pop3client = new MailKit.Net.Pop3.Pop3Client()) {
                        pop3client.Connect(popServerHostName, popPort, true);
                        pop3client.AuthenticationMechanisms.Remove("XOAUTH2");
                        pop3client.Authenticate(popUserId, popUserPassword);
                        pop3client.Disconnect(true);
                    }
                }

                // For example, port 465 gives useSSL true, while port 25 or 587 gives false.
                bool useSSL = (smtpPort != 25 && smtpPort != 587);

                using (var client = new MailKit.Net.Smtp.SmtpClient()) {
                    client.Connect(smtpServerHostName, smtpPort, useSSL);
                    // With XOAUTH2 removed, the password-based mechanisms are the ones used for
                    // the login below.
                    client.AuthenticationMechanisms.Remove("XOAUTH2");
                    if (smtpAuthFlag) {
                        client.Authenticate(smtpUserId, smtpUserPassword);
                    }

                    client.Send(message);
                    client.Disconnect(true);
                }
            } finally {
                // Exceptions from Dispose are swallowed, so one failing stream does not stop the
                // others from closing or hide the exception that caused the finally block to run.
                foreach (var stream in streams) {
                    try {
                        stream.Dispose();
                    } catch (Exception) {
                    }
                }
            }
        }

        public static void Send(string sendto, string sendfrom, string subject, string body,
                                string[] attachFileNames, SectionDef def) {
            // The SMTP and POP host, port, user and password all come from the definition, so the
            // same disabled-value rules apply to them.
            Send(sendto, sendfrom, subject, body, attachFileNames,
                def.SmtpServerHostName, def.SmtpServerPortNumber, def.SmtpServerUserId, def.SmtpServerUserPassword,
                def.PopServerHostName, def.PopServerPortNumber, def.PopServerUserId, def.PopServerUserPassword);
        }
    }
}
