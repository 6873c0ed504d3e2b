/*
 * Builds in-memory presentations from spans, boxes, tables and slides. It connects the add-in's
 * Connect class to a PowerPointApplication over one presentation through the IDTExtensibility2
 * calls. Tests create the presentation, connect, click ribbon ids, and dispose the connection
 * before asserting on the same shape objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Extensibility;
using StandIn.Office;
using StandIn.PowerPoint;
using TeldaVex;

namespace CalraTor.OfficeAddins.Tests.PowerPoint
{
    /// <summary>
    /// In-memory presentations for the PowerPoint tests, and the add-in connected to one as PowerPoint does it.
    /// </summary>
    internal static class Deck
    {
        internal static SlideShape Box(params TextSpan[] spans)
        {
            return new SlideShape { Text = spans.ToList() };
        }

        internal static TextSpan Span(string text, double size, Action<CharacterFormat> format = null)
        {
            var characterFormat = new CharacterFormat { Size = size };
            format?.Invoke(characterFormat);
            return new TextSpan(text, characterFormat);
        }

        /// <summary>
        /// Each row array becomes a list of cell boxes, so Table(new[] { a, b }, new[] { c, d })
        /// gives two rows of two cells, indexed [row][column].
        /// </summary>
        internal static SlideShape Table(params SlideShape[][] rows)
        {
            return new SlideShape { Table = rows.Select(row => row.ToList()).ToList() };
        }

        internal static PresentationSlide Slide(params SlideShape[] shapes)
        {
            return new PresentationSlide { Shapes = shapes.ToList() };
        }

        /// <summary>
        /// One entry per character with its span's size, so spans can be compared by character
        /// whatever their split.
        /// </summary>
        internal static List<double> Sizes(SlideShape shape)
        {
            return shape.Text.SelectMany(span => Enumerable.Repeat(span.Format.Size, span.Text.Length)).ToList();
        }

        internal static string Text(SlideShape shape)
        {
            return string.Concat(shape.Text.Select(span => span.Text));
        }

        /// <summary>OnConnection with the presentation's application; the caller disposes to disconnect.</summary>
        internal static Connection Connect(PresentationDocument presentation)
        {
            return new Connection(new PowerPointApplication(presentation));
        }

        internal sealed class Connection : IDisposable
        {
            /// <summary>
            /// Empty custom array passed by ref to each IDTExtensibility2 call, since those calls
            /// take it as a ref argument.
            /// </summary>
            private Array _custom = new object[0];

            internal Connection(PowerPointApplication application)
            {
                Application = application;
                // Connects at construction in startup mode, so a Connection can take clicks as
                // soon as it exists.
                Addin.OnConnection(application, ext_ConnectMode.ext_cm_Startup, null, ref _custom);
            }

            internal PowerPointApplication Application { get; }

            internal Connect Addin { get; } = new Connect();

            internal void Click(string buttonId)
            {
                // Unlike the Excel Session, nothing checks that the ribbon defines the id, so an
                // unknown id reaches OnRibbonAction; the unknown-button test uses that.
                Addin.OnRibbonAction(new RibbonControl(buttonId));
            }

            public void Dispose()
            {
                // OnBeginShutdown comes before OnDisconnection, the order of a host closing down.
                Addin.OnBeginShutdown(ref _custom);
                Addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref _custom);
            }
        }
    }
}
