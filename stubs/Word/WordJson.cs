// Stand-in for Microsoft Word itself: opening and saving the in-memory document as plain JSON, e.g.
// {"body":[{"runs":[{"text":"Hello ","size":11},{"text":"world","bold":true}],
//           "shapes":[{"name":"Text Box 1","paragraphs":[{"runs":[{"text":"Boxed"}]}]}]},
//          {"table":[[[{"runs":[{"text":"Cell"}]}]]]},
//          {"runs":[{"inline":{"chart":{"title":[{"text":"Sales"}]}}}]}],
//  "selection":{"start":6,"end":11}}
// A run names its look with WordCharFormat's properties in camelCase (size, bold, underline, color, highlight,
// link ...); a table is rows of cells, a cell its paragraphs; a floating shape has paragraphs (a text box), items
// (a group), a chart or smartArt (a list of nodes). Chart and SmartArt text is a list of spans named with
// StandIn.Office.CharacterFormat's properties. The selection is start/end in the main text, or shapes (names of
// floating shapes) or childShapes (names of shapes inside a group).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using StandIn.Office;

namespace StandIn.Word
{
    public static class WordJson
    {
        public static WordApplication Load(string path)
        {
            return FromJson(File.ReadAllText(path), Path.GetFullPath(path));
        }

        public static void Save(object application, string path)
        {
            File.WriteAllText(path, ToJson((WordApplication)application));
        }

        public static WordApplication FromJson(string json, string fullName)
        {
            IDictionary<string, object> data = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
            WordDocument document = new WordDocument(fullName);
            foreach (IDictionary<string, object> block in List(data, "body"))
            {
                if (!block.ContainsKey("table"))
                {
                    ReadParagraph(document, document.Main, block, "\r");
                    continue;
                }

                WordTable table = new WordTable();
                foreach (object[] row in List(block, "table"))
                {
                    List<WordCell> cells = new List<WordCell>();
                    foreach (object[] cell in row)
                    {
                        int start = document.Main.Length;
                        for (int i = 0; i < cell.Length; i++)
                        {
                            ReadParagraph(document, document.Main, (IDictionary<string, object>)cell[i], i == cell.Length - 1 ? "\r\a" : "\r");
                        }

                        if (cell.Length == 0)
                        {
                            document.Main.Append("\r\a", new WordCharFormat());
                        }

                        cells.Add(new WordCell(new WordRange(document.Main, start, document.Main.Length)));
                    }

                    table.Rows.Add(cells);
                }

                document.Tables.Add(table);
            }

            if (data.TryGetValue("selection", out object selectionData))
            {
                ReadSelection(document, (IDictionary<string, object>)selectionData);
            }

            return new WordApplication(document);
        }

        public static string ToJson(WordApplication application)
        {
            WordDocument document = (WordDocument)application.ActiveDocument;
            List<object> body = new List<object>();
            List<KeyValuePair<int, int>> paragraphs = document.Main.ParagraphBounds();
            for (int i = 0; i < paragraphs.Count; i++)
            {
                WordTable table = document.Tables.FirstOrDefault(t => t.Rows[0][0].CellRange.Start == paragraphs[i].Key);
                if (table == null)
                {
                    body.Add(WriteParagraph(document, document.Main, paragraphs[i]));
                    continue;
                }

                body.Add(new Dictionary<string, object>
                {
                    { "table", table.Rows.Select(row => row.Select(cell => paragraphs
                        .Where(p => p.Key >= cell.CellRange.Start && p.Value <= cell.CellRange.End)
                        .Select(p => WriteParagraph(document, document.Main, p)).ToList()).ToList()).ToList() }
                });
                int tableEnd = table.Rows.Last().Last().CellRange.End;
                while (i + 1 < paragraphs.Count && paragraphs[i + 1].Key < tableEnd)
                {
                    i++;
                }
            }

            Dictionary<string, object> data = new Dictionary<string, object> { { "body", body } };
            WordSelection selection = document.Selection;
            if (selection.Shapes.Count > 0 || selection.ChildShapes.Count > 0)
            {
                data["selection"] = new Dictionary<string, object>
                {
                    { "shapes", selection.Shapes.Select(s => s.Name).ToList() },
                    { "childShapes", selection.ChildShapes.Select(s => s.Name).ToList() }
                };
            }
            else if (selection.Anchor.End > 0)
            {
                data["selection"] = new Dictionary<string, object> { { "start", selection.Anchor.Start }, { "end", selection.Anchor.End } };
            }

            return new JavaScriptSerializer().Serialize(data);
        }

        private static void ReadParagraph(WordDocument document, Story story, IDictionary<string, object> paragraph, string end)
        {
            int start = story.Length;
            WordCharFormat last = new WordCharFormat();
            foreach (IDictionary<string, object> run in List(paragraph, "runs"))
            {
                last = ReadFormat(run, new WordCharFormat());
                if (run.TryGetValue("inline", out object inline))
                {
                    story.Append("/", last);
                    WordInlineShape shape = new WordInlineShape(new WordRange(story, story.Length - 1, story.Length));
                    ReadGraphic(shape, (IDictionary<string, object>)inline);
                    document.InlineShapeList.Add(shape);
                    continue;
                }

                story.Append(Text(run), last);
            }

            // The paragraph mark looks like the paragraph's last character, but is never part of a hyperlink.
            last = last.Clone();
            last.Link = null;
            last.LinkSubAddress = null;
            story.Append(end, last);
            foreach (IDictionary<string, object> shape in List(paragraph, "shapes"))
            {
                document.Shapes.Add(ReadShape(document, shape, new WordRange(story, start, start)));
            }
        }

        private static WordShape ReadShape(WordDocument document, IDictionary<string, object> data, WordRange anchor)
        {
            WordShape shape = new WordShape(data.TryGetValue("name", out object name) ? (string)name : null, anchor);
            if (data.ContainsKey("paragraphs"))
            {
                int start = document.TextFrames.Length;
                foreach (IDictionary<string, object> paragraph in List(data, "paragraphs"))
                {
                    ReadParagraph(document, document.TextFrames, paragraph, "\r");
                }

                shape.Text = new WordRange(document.TextFrames, start, document.TextFrames.Length);
            }

            foreach (IDictionary<string, object> item in List(data, "items"))
            {
                shape.Items.Add(ReadShape(document, item, anchor));
            }

            ReadGraphic(shape, data);
            return shape;
        }

        private static void ReadGraphic(WordGraphic graphic, IDictionary<string, object> data)
        {
            if (data.TryGetValue("smartArt", out object nodes))
            {
                graphic.Diagram = new SmartArtDiagram();
                foreach (object[] node in (object[])nodes)
                {
                    graphic.Diagram.Nodes.Add(new SmartArtDiagramNode(ReadFrame(node)));
                }
            }

            if (!data.TryGetValue("chart", out object chartData))
            {
                return;
            }

            IDictionary<string, object> chart = (IDictionary<string, object>)chartData;
            graphic.ChartData = new WordChart { Title = ReadChartText(chart, "title") };
            foreach (IDictionary<string, object> axis in List(chart, "axes"))
            {
                graphic.ChartData.AxisList.Add(new ChartAxis
                {
                    Type = Convert.ToInt32(axis["type"], CultureInfo.InvariantCulture),
                    Group = axis.TryGetValue("group", out object group) ? Convert.ToInt32(group, CultureInfo.InvariantCulture) : 1,
                    Title = ReadChartText(axis, "title")
                });
            }

            foreach (IDictionary<string, object> seriesData in List(chart, "series"))
            {
                ChartSeries series = new ChartSeries { Name = seriesData.TryGetValue("name", out object seriesName) ? (string)seriesName : string.Empty };
                if (seriesData.TryGetValue("categories", out object categories))
                {
                    series.XValues = categories;
                }

                foreach (object label in List(seriesData, "dataLabels"))
                {
                    series.Labels.Add(label == null ? null : new ChartText(ReadFrame((object[])label)));
                }

                graphic.ChartData.Series.Add(series);
            }
        }

        private static ChartText ReadChartText(IDictionary<string, object> data, string key)
        {
            return data.TryGetValue(key, out object spans) && spans != null ? new ChartText(ReadFrame((object[])spans)) : null;
        }

        private static FormattedTextFrame ReadFrame(object[] spans)
        {
            return new FormattedTextFrame(spans.Cast<IDictionary<string, object>>()
                .Select(span => new TextSpan(Text(span), ReadFormat(span, new CharacterFormat()))));
        }

        private static void ReadSelection(WordDocument document, IDictionary<string, object> selection)
        {
            List<WordShape> all = WordDocument.AllShapes(document.Shapes).ToList();
            document.Selection.Shapes.AddRange(List(selection, "shapes").Select(name => document.Shapes.First(s => s.Name == (string)name)));
            document.Selection.ChildShapes.AddRange(List(selection, "childShapes").Select(name => all.First(s => s.Name == (string)name)));
            WordShape first = document.Selection.Shapes.Concat(document.Selection.ChildShapes).FirstOrDefault();
            if (first != null)
            {
                document.Selection.Select((WordRange)first.Anchor.Duplicate);
                return;
            }

            int start = selection.TryGetValue("start", out object s) ? Convert.ToInt32(s, CultureInfo.InvariantCulture) : 0;
            int end = selection.TryGetValue("end", out object e) ? Convert.ToInt32(e, CultureInfo.InvariantCulture) : start;
            document.Selection.Select(new WordRange(document.Main, start, end));
        }

        private static Dictionary<string, object> WriteParagraph(WordDocument document, Story story, KeyValuePair<int, int> bounds)
        {
            int end = bounds.Value;
            while (end > bounds.Key && (story.Text[end - 1] == '\r' || story.Text[end - 1] == '\a'))
            {
                end--;
            }

            List<object> runs = new List<object>();
            for (int i = bounds.Key; i < end;)
            {
                WordInlineShape inline = document.InlineShapeList.FirstOrDefault(s => s.Anchor.Story == story && s.Anchor.Start == i && s.Anchor.End == i + 1);
                int next = i + 1;
                while (inline == null && next < end && SameFormat(story.FormatAt(next), story.FormatAt(i)) &&
                       !document.InlineShapeList.Any(s => s.Anchor.Story == story && s.Anchor.Start == next && s.Anchor.End == next + 1))
                {
                    next++;
                }

                Dictionary<string, object> run = inline != null
                    ? new Dictionary<string, object> { { "inline", WriteGraphic(inline, new Dictionary<string, object>()) } }
                    : new Dictionary<string, object> { { "text", story.Text.Substring(i, next - i) } };
                runs.Add(WriteFormat(story.FormatAt(i), new WordCharFormat(), run));
                i = next;
            }

            Dictionary<string, object> paragraph = new Dictionary<string, object> { { "runs", runs } };
            List<object> shapes = document.Shapes.Where(s => s.Anchor.Story == story && s.Anchor.Start == bounds.Key)
                .Select(s => (object)WriteShape(document, s)).ToList();
            if (shapes.Count > 0)
            {
                paragraph["shapes"] = shapes;
            }

            return paragraph;
        }

        private static Dictionary<string, object> WriteShape(WordDocument document, WordShape shape)
        {
            Dictionary<string, object> data = new Dictionary<string, object> { { "name", shape.Name } };
            if (shape.Text != null)
            {
                data["paragraphs"] = document.TextFrames.ParagraphBounds()
                    .Where(p => p.Key >= shape.Text.Start && p.Value <= shape.Text.End)
                    .Select(p => WriteParagraph(document, document.TextFrames, p)).ToList();
            }

            if (shape.Items.Count > 0)
            {
                data["items"] = shape.Items.Select(item => WriteShape(document, item)).ToList();
            }

            return WriteGraphic(shape, data);
        }

        private static Dictionary<string, object> WriteGraphic(WordGraphic graphic, Dictionary<string, object> data)
        {
            if (graphic.Diagram != null)
            {
                data["smartArt"] = graphic.Diagram.Nodes.Select(n => WriteFrame(n.Frame)).ToList();
            }

            WordChart chart = graphic.ChartData;
            if (chart != null)
            {
                data["chart"] = new Dictionary<string, object>
                {
                    { "title", chart.Title == null ? null : WriteFrame(chart.Title.Frame) },
                    { "axes", chart.AxisList.Select(a => new Dictionary<string, object> { { "type", a.Type }, { "group", a.Group }, { "title", a.Title == null ? null : WriteFrame(a.Title.Frame) } }).ToList() },
                    {
                        "series", chart.Series.Select(s => new Dictionary<string, object>
                        {
                            { "name", s.Name },
                            { "categories", s.StoredXValues },
                            { "dataLabels", s.Labels.Select(l => l == null ? null : WriteFrame(l.Frame)).ToList() }
                        }).ToList()
                    }
                };
            }

            return data;
        }

        private static List<object> WriteFrame(FormattedTextFrame frame)
        {
            return frame.GetSpans()
                .Select(span => (object)WriteFormat(span.Format, new CharacterFormat(), new Dictionary<string, object> { { "text", span.Text } }))
                .ToList();
        }

        private static IEnumerable<object> List(IDictionary<string, object> data, string key)
        {
            return data.TryGetValue(key, out object value) && value is IEnumerable items ? items.Cast<object>() : Enumerable.Empty<object>();
        }

        private static string Text(IDictionary<string, object> run)
        {
            return run.TryGetValue("text", out object text) ? Convert.ToString(text, CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
        }

        /// <summary>Sets each property that the data names in camelCase.</summary>
        private static T ReadFormat<T>(IDictionary<string, object> data, T format)
        {
            foreach (PropertyInfo property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                if (data.TryGetValue(CamelCase(property.Name), out object value))
                {
                    Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(format, value == null ? null : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                }
            }

            return format;
        }

        /// <summary>Adds the properties that differ from a default format, by their camelCase names.</summary>
        private static Dictionary<string, object> WriteFormat<T>(T format, T defaults, Dictionary<string, object> data)
        {
            foreach (PropertyInfo property in typeof(T).GetProperties().Where(p => p.CanWrite && !Equals(p.GetValue(format), p.GetValue(defaults))))
            {
                data[CamelCase(property.Name)] = property.GetValue(format);
            }

            return data;
        }

        private static bool SameFormat(WordCharFormat a, WordCharFormat b)
        {
            return typeof(WordCharFormat).GetProperties().All(p => Equals(p.GetValue(a), p.GetValue(b)));
        }

        private static string CamelCase(string name)
        {
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
