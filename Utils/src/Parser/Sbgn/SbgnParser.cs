/*
 * Reads an SBGN-ML file, plain or gzip-compressed, with a forward-only XML reader and builds an
 * SbgnModel from the element start tags alone. Parse walks the document, collects each element's
 * name, depth and attributes, and passes them to StartElement, which dispatches first on depth and
 * then on tag name. Closing tags are ignored, so each nested element is attached to the most
 * recently added glyph or arc, with two fields recording what the current depth-2 and depth-3
 * elements were. Class strings become GlyphType and ArcType values through two lookups that fall
 * back to a default, while unexpected tags or depths throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.IO.Compression;
using System.Linq;
using System.Globalization;

namespace Utils.Parser.Sbgn
{
    /// <summary>
    ///  SbgnMlParser reads SBgnML .sbgn files and parses them into a SbgnModel.
    /// </summary>
    public class SbgnParser
    {
        /// <summary>
        /// Path given to the constructor; used both to open the file and to decide from its
        /// extension whether to decompress it.
        /// </summary>
        private readonly string filename;
        /// <summary>
        /// Built up across StartElement calls: created by the depth-0 sbgn element, given empty
        /// glyph and arc lists by the depth-1 map element, and returned by Parse.
        /// </summary>
        private SbgnModel model;
        /// <summary>
        /// Set by each depth-2 glyph or arc element; it decides whether depth 3 to 5 elements are
        /// attached to the last glyph or the last arc, since no element stack is kept.
        /// </summary>
        private SbgnType sbgnType;
        /// <summary>
        /// Set by a depth-3 glyph and cleared by a depth-3 label, so a depth-4 bbox is only stored
        /// when it sits inside a nested glyph and not inside the top glyph's label.
        /// </summary>
        private bool inSubGlyph = false;

        /// <summary>
        /// Only stores the path; the file is not opened until Parse is called.
        /// </summary>
        public SbgnParser(string filename)
        {
            this.filename = filename;
        }

        /// <summary>
        /// Call this method to make the parser load and return an SBGN Model.
        /// </summary>
        /// <returns>SBGN Model that has just been parser, a complete processing network</returns>
        public SbgnModel Parse()
        {
            // Opened read-only with FileShare.Read, so other readers may hold the file at the same
            // time.
            Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The extension check ignores case, so "map.sbgn.gz" and "MAP.SBGN.GZ" are both
            // decompressed; any other name is read as plain XML.
            Stream UnzippedStream = (filename.ToLower().EndsWith(".gz")) ? new GZipStream(stream, CompressionMode.Decompress) : stream;

            // XmlTextReader reads one node at a time, which is why StartElement sees elements
            // strictly in document order.
            var reader = new XmlTextReader(new StreamReader(UnzippedStream));
            // With no resolver, external DTDs or entities named by the file are not fetched.
            reader.XmlResolver = null;
            // Each Read advances to the next node; only element starts do work, so nesting is
            // inferred purely from reader depth.
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    //Element are tags without the '/' that look like this: <tag></tag> or <tag />
                    case XmlNodeType.Element:
                        // Name and depth are captured before any attribute is visited, because
                        // once the reader moves onto an attribute node, Name becomes the
                        // attribute's name and Depth is one level deeper.
                        var name1 = reader.Name;
                        var depth = reader.Depth;
                        // A fresh dictionary per element; StartElement indexes it directly, so a
                        // required attribute that is absent raises KeyNotFoundException.
                        var dict = new Dictionary<string, string>();
                        if (reader.HasAttributes)
                        {
                            for (var i = 0; i < reader.AttributeCount; i++)
                            {
                                // Moving to an attribute leaves the reader on that attribute node;
                                // the next Read still continues with the element's content.
                                reader.MoveToAttribute(i);
                                // Namespace declarations such as xmlns are attributes here too and
                                // land in the dictionary alongside the SBGN attributes.
                                dict.Add(reader.Name, reader.Value);
                            }
                        }
                        // Self-closing tags like <bbox ... /> arrive as Element nodes too, so they
                        // are handled the same as tags with content.
                        StartElement(qName: name1, attrs: dict, depth: depth);
                        break;
                    //EndElement are tags with the '/' that look like this: </tag>
                    case XmlNodeType.EndElement: break;
                    //Just plain text, there is no plain text in .sbgn files
                    case XmlNodeType.Text: break;
                }
            }
            // Closing the reader also closes the underlying stream reader and file stream.
            reader.Close();

            // Glyphs and arcs were added in file order, so list positions match the order of
            // elements in the file.
            return model;
        }

        /// <summary>
        /// Called when the parser encounters an XML tag
        /// </summary>
        /// <param name="qName">Name of the XML tag</param>
        /// <param name="attrs">Name and value of attributes of the XML tag, i. e. for this clause: <example attr1="value1" attr2="value2">, attrs contains the following keys and values: attr1:value1, attr2:value2</param>
        /// <param name="depth">Depth of the tag in the document, for example: <depth0><depth1><depth2/></depth1></depth0> is at depth 2</param>
        private void StartElement(string qName, IDictionary<string, string> attrs, int depth)
        {
            // Depth is the only context StartElement receives; together with sbgnType and
            // inSubGlyph it determines which object an element modifies.
            switch (depth)
            {
                case 0:
                    {
                        switch (qName)
                        {
                            // The root must be sbgn; any other root element stops parsing with an
                            // exception.
                            case "sbgn": model = new SbgnModel(); break;
                            default: throw new Exception("Unknown qName");
                        }
                        break;
                    }
                case 1:
                    {
                        switch (qName)
                        {
                            // The lists are created here, so glyph or arc elements are only
                            // accepted after a map element has been seen.
                            case "map":
                                model.Glyphs = new List<Glyph>();
                                model.Arcs = new List<Arc>();
                                break;
                            default: throw new Exception("Unknown qName");
                        }
                        break;
                    }
                case 2:
                    {
                        switch (qName)
                        {
                            // Top-level glyphs get initialized Ports and InternalGlyphs lists and
                            // a CompartmentOrder of 1; class and id are required attributes.
                            case "glyph":
                                sbgnType = SbgnType.Glyph;
                                model.Glyphs.Add(new Glyph()
                                {
                                    GlyphType = GetGlyphType(attrs["class"]),
                                    Id = attrs["id"],
                                    CompartmentOrder = 1,
                                    Ports = new List<Port>(),
                                    InternalGlyphs = new List<Glyph>(),
                                    HasSubGlyphs = false
                                });
                                break;
                            // Arcs need class, source and target attributes; their start and end
                            // points are filled later by depth-3 children.
                            case "arc":
                                sbgnType = SbgnType.Arc;
                                model.Arcs.Add(new Arc()
                                {
                                    ArcType = GetArcType(attrs["class"]),
                                    ArcSource = attrs["source"],
                                    ArcTarget = attrs["target"],
                                });
                                break;
                            default: throw new Exception("Unknown qName: " + qName);
                        }
                        break;
                    }
                case 3:
                    {
                        // Depth-3 elements belong to the last depth-2 element, and sbgnType tells
                        // whether that was a glyph or an arc.
                        switch (sbgnType)
                        {
                            case SbgnType.Glyph:
                                {
                                    switch (qName)
                                    {
                                        case "label":
                                            inSubGlyph = false;
                                            // Only the text is kept; the label's own bbox, one
                                            // level deeper, is skipped at depth 4 because
                                            // inSubGlyph is now false.
                                            model.Glyphs.Last().Label = new Label(attrs["text"]);
                                            break;
                                        case "bbox":
                                            // Coordinates are parsed with the invariant culture so
                                            // "12.5" uses a dot in every locale, then rounded to
                                            // the nearest integer with ties going to the even
                                            // value: 12.5 becomes 12, 13.5 becomes 14, 12.7
                                            // becomes 13.
                                            model.Glyphs.Last().Bbox = new Bbox()
                                            {
                                                X = Convert.ToInt32(double.Parse(attrs["x"], CultureInfo.InvariantCulture)),
                                                Y = Convert.ToInt32(double.Parse(attrs["y"], CultureInfo.InvariantCulture)),
                                                Width = Convert.ToInt32(double.Parse(attrs["w"], CultureInfo.InvariantCulture)),
                                                Height = Convert.ToInt32(double.Parse(attrs["h"], CultureInfo.InvariantCulture))
                                            };
                                            break;
                                        case "glyph":
                                            // The flag routes the next depth-4 bbox to this nested
                                            // glyph rather than dropping it.
                                            inSubGlyph = true;
                                            model.Glyphs.Last().HasSubGlyphs = true;
                                            // Nested glyphs are created with only Id and
                                            // GlyphType, so their Ports and InternalGlyphs stay
                                            // null until needed.
                                            model.Glyphs.Last().InternalGlyphs.Add(
                                                new Glyph()
                                                {
                                                    Id = attrs["id"],
                                                    GlyphType = GetGlyphType(attrs["class"])
                                                });
                                            // Orientation is optional and is only recorded for
                                            // nested glyphs.
                                            if (attrs.ContainsKey("orientation")) model.Glyphs.Last().InternalGlyphs.Last().Orientation = attrs["orientation"];
                                            break;
                                        case "port":
                                            // Port coordinates use the same parse-then-round
                                            // conversion as bounding boxes.
                                            var port = new Port()
                                            {
                                                Id = attrs["id"],
                                                X = Convert.ToInt32(double.Parse(attrs["x"], CultureInfo.InvariantCulture)),
                                                Y = Convert.ToInt32(double.Parse(attrs["y"], CultureInfo.InvariantCulture))
                                            };
                                            model.Glyphs.Last().Ports.Add(port);
                                            break;
                                        // Clone markers are accepted but not stored.
                                        case "clone": break;
                                        default: throw new Exception("Unknown qName: " + qName);
                                    }
                                    break;
                                }
                            case SbgnType.Arc:
                                {
                                    switch (qName)
                                    {
                                        case "start":
                                            // Start and End are overwritten if an arc has more
                                            // than one start or end element.
                                            model.Arcs.Last().Start = new Point()
                                            {
                                                X = Convert.ToInt32(double.Parse(attrs["x"], CultureInfo.InvariantCulture)),
                                                Y = Convert.ToInt32(double.Parse(attrs["y"], CultureInfo.InvariantCulture))
                                            };
                                            break;
                                        case "end":
                                            model.Arcs.Last().End = new Point()
                                            {
                                                X = Convert.ToInt32(double.Parse(attrs["x"], CultureInfo.InvariantCulture)),
                                                Y = Convert.ToInt32(double.Parse(attrs["y"], CultureInfo.InvariantCulture))
                                            };
                                            break;
                                        default: throw new Exception("Unknown qName at depth 3: " + qName);
                                    }
                                    break;
                                }
                            default: throw new Exception("Unknown section");
                        }
                        break;
                    }
                case 4:
                    {
                        // At depth 4 and 5 only glyph content is accepted; an arc with elements
                        // nested this deep throws "Unknown section".
                        switch (sbgnType)
                        {
                            case SbgnType.Glyph:
                                {
                                    switch (qName)
                                    {
                                        case "bbox":
                                            var bbox = new Bbox()
                                            {
                                                X = Convert.ToInt32(double.Parse(attrs["x"], CultureInfo.InvariantCulture)),
                                                Y = Convert.ToInt32(double.Parse(attrs["y"], CultureInfo.InvariantCulture)),
                                                Width = Convert.ToInt32(double.Parse(attrs["w"], CultureInfo.InvariantCulture)),
                                                Height = Convert.ToInt32(double.Parse(attrs["h"], CultureInfo.InvariantCulture))
                                            };
                                            // When inSubGlyph is false, this bbox came from inside
                                            // the top glyph's label and is discarded.
                                            if (inSubGlyph) model.Glyphs.Last().InternalGlyphs.Last().Bbox = bbox;
                                            break;
                                        case "label":
                                            // Labels and states at this depth are assumed to
                                            // belong to the most recently added nested glyph.
                                            model.Glyphs.Last().InternalGlyphs.Last().Label = new Label(attrs["text"]);
                                            break;
                                        case "state":
                                            model.Glyphs.Last().InternalGlyphs.Last().HasState = true;
                                            model.Glyphs.Last().InternalGlyphs.Last().State = attrs["value"];
                                            break;
                                        case "glyph":
                                            model.Glyphs.Last().InternalGlyphs.Last().HasSubGlyphs = true;
                                            // Nested glyphs created at depth 3 have no
                                            // InternalGlyphs list, so one is created on first use.
                                            if (model.Glyphs.Last().InternalGlyphs.Last().InternalGlyphs == null)
                                                model.Glyphs.Last().InternalGlyphs.Last().InternalGlyphs = new List<Glyph>();
                                            model.Glyphs.Last().InternalGlyphs.Last().InternalGlyphs.Add(
                                                new Glyph()
                                                {
                                                    Id = attrs["id"],
                                                    GlyphType = GetGlyphType(attrs["class"])
                                                });
                                            break;
                                        // Callout elements are accepted but not stored.
                                        case "callout": break;
                                        default: throw new Exception("Unknown qName at depth 4: " + qName);
                                    }
                                    break;
                                }
                            default: throw new Exception("Unknown section");
                        }
                        break;
                    }
                case 5:
                    {
                        switch (sbgnType)
                        {
                            case SbgnType.Glyph:
                                {
                                    switch (qName)
                                    {
                                        case "state":
                                            // Depth 5 reaches a glyph nested two levels deep,
                                            // which must have been added by a depth-4 glyph
                                            // element.
                                            model.Glyphs.Last().InternalGlyphs.Last().InternalGlyphs.Last().HasState = true;
                                            model.Glyphs.Last().InternalGlyphs.Last().InternalGlyphs.Last().State = attrs["value"];
                                            break;
                                        case "label":
                                            model.Glyphs.Last().InternalGlyphs.Last().InternalGlyphs.Last().Label = new Label(attrs["text"]);
                                            break;
                                        case "bbox":
                                            var bbox = new Bbox()
                                            {
                                                X = Convert.ToInt32(double.Parse(attrs["x"], CultureInfo.InvariantCulture)),
                                                Y = Convert.ToInt32(double.Parse(attrs["y"], CultureInfo.InvariantCulture)),
                                                Width = Convert.ToInt32(double.Parse(attrs["w"], CultureInfo.InvariantCulture)),
                                                Height = Convert.ToInt32(double.Parse(attrs["h"], CultureInfo.InvariantCulture))
                                            };
                                            model.Glyphs.Last().InternalGlyphs.Last().InternalGlyphs.Last().Bbox = bbox;
                                            break;
                                        // Point elements are accepted but not stored.
                                        case "point": break;
                                        default: throw new Exception("Unknown qName at depth 5: " + qName);
                                    }
                                    break;
                                }
                            default: throw new Exception("Unknown section");
                        }
                        break;
                    }
                // Anything deeper than 5 levels stops parsing, so the accepted nesting is fixed at
                // glyphs within glyphs within glyphs.
                default: throw new Exception("Uknown depth in XML file: " + depth);
            }
        }

        /// <summary>
        /// Parse strings into Glyphtypes
        /// </summary>
        private GlyphType GetGlyphType(string glyphClass)
        {
            // Class names must match exactly, including case and spaces, for example "simple
            // chemical".
            switch (glyphClass)
            {
                case "unspecified entity": return GlyphType.UnspecifiedEntity;
                case "macromolecule": return GlyphType.Macromolecule;
                case "simple chemical": return GlyphType.SimpleChemical;
                case "compartment": return GlyphType.Compartment;
                case "process": return GlyphType.Process;
                case "state variable": return GlyphType.StateVariable;
                case "association": return GlyphType.Association;
                case "complex": return GlyphType.Complex;
                case "terminal": return GlyphType.Terminal;
                case "submap": return GlyphType.Submap;
                case "phenotype": return GlyphType.Phenotype;
                case "annotation": return GlyphType.Annotation;
                // Any unlisted class, such as "nucleic acid feature", becomes UnspecifiedEntity,
                // so it cannot be told apart from a real "unspecified entity" glyph.
                default: return GlyphType.UnspecifiedEntity;
            }
        }

        /// <summary>
        /// Parse strings into ArcTypes
        /// </summary>
        private ArcType GetArcType(string arcClass)
        {
            // Matching is exact and case-sensitive, as in GetGlyphType.
            switch (arcClass)
            {
                case "production": return ArcType.Production;
                case "catalysis": return ArcType.Catalysis;
                case "inhibition": return ArcType.Inhibition;
                case "interaction": return ArcType.Interaction;
                case "consumption": return ArcType.Consumption;
                case "callout": return ArcType.Callout;
                // Any unlisted class, such as "stimulation", is stored as UnknownInfluence instead
                // of raising an error.
                default: return ArcType.UnknownInfluence;
            }
        }
    }
}
