//-----------------------------------------------------------------*
// Description: Class implementing port of C-99 JSMN tokenizer
//              to permit interaction with JSON data in C#
//-----------------------------------------------------------------*
//== using ==
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
//== namespaces ==

namespace Norvinia.Protocol
{
    public class LightJsmn
    {
        //== const ==
        //== enums ==
        public enum jsmntype_t
        {
            /// <summary>
            /// Primitive covers numbers and the literals true, false and null, whose text is kept
            /// as written; a string token turns into KEY once a ':' follows it, so keys and string
            /// values both go through parse_string.
            /// </summary>
            JSMN_PRIMITIVE = 0,
            JSMN_OBJECT = 1,
            JSMN_ARRAY = 2,
            JSMN_STRING = 3,
            JSMN_KEY = 4
        }
        /// <summary>
        /// Errors are negative and success is zero, which is why _parse tests each sub-parser
        /// result with r &lt; 0; PART means the input ended inside a token or container, or a
        /// closer had no opener, and INVAL means a character or nesting the tokenizer does not
        /// accept.
        /// </summary>
        public enum jsmnerr_t
        {
            JSMN_ERROR_NOMEM = -1,
            JSMN_ERROR_INVAL = -2,
            JSMN_ERROR_PART = -3,
            JSMN_ERROR_IOOBOUNDS = -4,
            JSMN_ERROR_INSUFFICIENT_BUF = -5,
            JSMN_ERROR_null_PTR = -6,
            JSMN_SUCCESS = 0
        }
        //== classes/structs/records ==
        public class jsmntok_t
        {
            public jsmntype_t type;
            /// <summary>
            /// Character offsets into the parsed text with end exclusive: a string's span leaves
            /// out its quotes, a container's includes both brackets, and end stays -1 while a
            /// container is still open.
            /// </summary>
            public int start;
            public int end;
            /// <summary>
            /// Counts the direct children added to a container, meaning every string, primitive or
            /// nested container whose parent it is, so an object's keys and values both count and
            /// {"a":1,"b":2} gets size 4.
            /// </summary>
            public int size;
            /// <summary>
            /// Index in the token list of the enclosing container, or -1 at the top level.
            /// </summary>
            public int parent;
            /// <summary>
            /// Number of objects open when the token was allocated; '[' does not raise it, so in
            /// {"r":[{"x":1}]} the key r, the array and the inner object have depth 1 and x has
            /// depth 2.
            /// </summary>
            public int depth;
            public int arr_index;
        }
        public class jsmn_parser
        {
            /// <summary>
            /// Index of the character being examined; _parse steps past it after each case, and the
            /// sub-parsers leave it on the last character of their token for that reason.
            /// </summary>
            public int pos;
            /// <summary>
            /// Number of tokens allocated so far, counted in scan mode too; in normal mode it
            /// equals tokens.Count, so toknext - 1 is the newest token's index.
            /// </summary>
            public int toknext;
            /// <summary>
            /// Index of the innermost open container, which becomes the parent of each new token,
            /// or -1 when none is open.
            /// </summary>
            public int toksuper;
        }

        public const int JSMN_CFG_MAX_OBJECT_DEPTH = 20;

        //== private objects ==
        private string js;
        /// <summary>
        /// Set to 1 only while ParseTokenCount runs; alloc_token then hands out a scratch token
        /// instead of growing the token list.
        /// </summary>
        private int scan_only_mode;
        private jsmn_parser parser = new jsmn_parser();
        /// <summary>
        /// Holds the result of the last Parse in token order; parent and toksuper values are
        /// indexes into it.
        /// </summary>
        private List<jsmntok_t> tokens = new List<jsmntok_t>();
        /// <summary>
        /// Unmatched '{' and '[' are counted separately; a closer that drives its counter to -1
        /// ends the parse with JSMN_ERROR_PART.
        /// </summary>
        private int _refCountCurlyOpen;
        private int _refCountBracketOpen;
        /// <summary>
        /// Scratch tokens recreated by Init; in scan mode alloc_token hands out element 0 each
        /// time, so counting keeps no token data.
        /// </summary>
        private jsmntok_t[] _tmpToken = new jsmntok_t[JSMN_CFG_MAX_OBJECT_DEPTH];
        /// <summary>
        /// Number of objects currently open, stamped onto each token as its depth.
        /// </summary>
        private int _depthCurrent;
        private int[] _depthtrack = new int[JSMN_CFG_MAX_OBJECT_DEPTH];

        /// <summary>
        /// Flips on each fill_token call and is set back to true when an object opens or closes; it
        /// decides a key only when _useKeyIdent201511 is false.
        /// </summary>
        private bool _nextIsKey = true;
        /// <summary>
        /// While true, a string becomes a key when the ':' after it is read in _parse; while false,
        /// fill_token marks a string as a key when _nextIsKey is set at that moment.
        /// </summary>
        private bool _useKeyIdent201511 = true;

        //===================================
        //=== Function:      LightJSMN( )
        //=== Description:   constructor
        //===

        public LightJsmn()
        {
            // Puts the parser into its reset state and creates the scratch tokens before any scan
            // can use them.
            Init();
        }

        //===================================
        //=== Function:      ~LightJSMN( )
        //=== Description:   destructor
        //===

        ~LightJsmn()
        {
        }

        //===================================
        //=== Function:      GetTokenTypeName( )
        //=== Description:   return name of the token type
        //===

        public string GetTokenTypeName(int index)
        {
            // Takes the enum's integer value, as PcDump passes (int)token.type; any other number
            // gives "(ERROR)".
            switch (index)
            {
                case (int)LightJsmn.jsmntype_t.JSMN_PRIMITIVE: return "PRIMITIVE";
                case (int)LightJsmn.jsmntype_t.JSMN_OBJECT: return "OBJECT";
                case (int)LightJsmn.jsmntype_t.JSMN_ARRAY: return "ARRAY";
                case (int)LightJsmn.jsmntype_t.JSMN_STRING: return "STRING";
                case (int)LightJsmn.jsmntype_t.JSMN_KEY: return "KEY";
            }
            return "(ERROR)";
        }

        //===================================
        //=== Function:      Init()
        //=== Description:   Resets parser tokenizer
        //===

        public void Init()
        {
            // Resets position, token count, open-container index, the bracket counters and the key
            // state; the token list itself is replaced by _parse, not here.
            parser.pos = 0;
            parser.toknext = 0;
            // -1 means no container is open, so the first token gets no parent.
            parser.toksuper = -1;
            _refCountCurlyOpen = 0;
            _refCountBracketOpen = 0;
            scan_only_mode = 0;
            _depthCurrent = 0;
            // Fresh scratch objects each time, so values written during an earlier count do not
            // carry over.
            for (int i = 0; i < _tmpToken.Length; i++) _tmpToken[i] = new jsmntok_t();
            _nextIsKey = true;
        }

        //===================================
        //=== Function:      alloc_token
        //=== Description:   allocate new token entry
        //===

        private jsmntok_t alloc_token()
        {
            jsmntok_t tok = null;

            // In normal mode the token is stored, so its list index equals the toknext value
            // before the increment; its depth is taken now, before a '{' being opened raises
            // _depthCurrent.
            if (scan_only_mode == 0)
            {
                tok = new jsmntok_t();
                tok.depth = _depthCurrent;
                tokens.Add(tok);
            }
            else
            {
                // Counting only needs toknext, so the same scratch token is overwritten on every
                // call.
                tok = _tmpToken[0];
            }
            // Counted in both modes; ParseTokenCount reports this value.
            parser.toknext++;
            // start and end of -1 mark a token not yet filled; _parse sets start for a container,
            // and a container with start set and end still -1 counts as open.
            tok.end = -1;
            tok.start = -1;
            tok.size = 0;
            tok.parent = -1;
            return tok;
        }


        //===================================
        //=== Function:      fill_token
        //=== Description:   fill in new token entry defails
        //===

        private void fill_token(ref jsmntok_t token, jsmntype_t type, int start, int end)
        {
            token.type = type;
            token.start = start;
            token.end = end;
            token.size = 0;
            // This branch acts only when _useKeyIdent201511 is false; with the default true, the
            // ':' case in _parse retypes the string instead.
            if ((token.type == jsmntype_t.JSMN_STRING) && (_nextIsKey == true) && (!_useKeyIdent201511))
            {
                token.type = jsmntype_t.JSMN_KEY;
            }
            // Toggles for every filled token, strings and primitives alike, so inside an object of
            // scalar values the flag alternates key, value, key.
            if (_nextIsKey == true)
            {
                _nextIsKey = false;
            }
            else
            {
                _nextIsKey = true;
            }
        }

        //===================================
        //=== Function:      parse_primitive
        //=== Description:   parse primitive pattern
        //===

        private jsmnerr_t parse_primitive()
        {
            jsmntok_t token = null;
            int start = 0;
            char c = ' ';
            bool found = false;

            // The primitive's first character is the one _parse dispatched on, so the scan starts
            // there.
            start = parser.pos;

            // Scans until a delimiter; whitespace, ',', ']' or '}' ends a primitive, while ':' or
            // '"' do not.
            while ((parser.pos < js.Length) && (found == false))
            {
                c = js[parser.pos];
                switch (c)
                {
                    case ' ':
                    case '\t':
                    case '\r':
                    case '\n':
                    case ',':
                    case ']':
                    case '}':
                        {
                            found = true;
                            break;
                        }
                }
                // Control characters and anything from 127 upward make the primitive invalid; the
                // whitespace control characters pass because found is already set for them, and
                // pos goes back to start on error.
                if ((c < ' ') || (c >= 127))
                {
                    if (found == false)
                    {
                        parser.pos = start;
                        return jsmnerr_t.JSMN_ERROR_INVAL;
                    }
                }
                parser.pos++;
            }

            // The input ended without a delimiter, so a bare primitive at the very end, such as a
            // top-level 42, gives JSMN_ERROR_PART.
            if (found == false)
            {
                parser.pos = start;
                return jsmnerr_t.JSMN_ERROR_PART;
            }

            token = alloc_token();
            if (token == null)
            {
                parser.pos = start;
                return jsmnerr_t.JSMN_ERROR_NOMEM;
            }
            // The end index steps back onto the delimiter, so end is exclusive here as for strings
            // and containers. For "12," starting at 5, the scan stops past the comma at 8, pos
            // becomes 7 and the token spans 5..6.
            parser.pos--;
            fill_token(ref token, jsmntype_t.JSMN_PRIMITIVE, start, parser.pos);
            token.parent = parser.toksuper;
            // The second step back leaves pos on the primitive's last character, so the pos++ in
            // _parse lands on the delimiter and a ']' or '}' there is handled; in the example pos
            // becomes 6 and the comma at 7 is processed next.
            parser.pos--;
            return jsmnerr_t.JSMN_SUCCESS;
        }


        //===================================
        //=== Function:      parse_string
        //=== Description:   parse string type pattern
        //===

        private jsmnerr_t parse_string()
        {
            jsmntok_t token = null;
            char c;
            int start = parser.pos;

            // Skips the opening quote; start keeps pointing at it and is where pos returns on any
            // error.
            parser.pos++;

            // A NUL character stops the scan as if the input had ended, which gives
            // JSMN_ERROR_PART.
            while ((parser.pos < js.Length) && (js[parser.pos] != '\0'))
            {
                c = js[parser.pos];
                // At the closing quote the token spans the text between the quotes, so for "ab"
                // with its opening quote at 10 it gets start 11 and end 13; pos stays on the quote
                // and _parse steps past it.
                if (c == '\"')
                {
                    token = alloc_token();
                    if (token == null)
                    {
                        parser.pos = start;
                        return jsmnerr_t.JSMN_ERROR_NOMEM;
                    }
                    fill_token(ref token, jsmntype_t.JSMN_STRING, start + 1, parser.pos);
                    token.parent = parser.toksuper;
                    return jsmnerr_t.JSMN_SUCCESS;
                }
                if (c == '\\')
                {
                    // A backslash that ends the input leaves the string cut off, so it is partial.
                    parser.pos++;
                    if (parser.pos >= js.Length)
                    {
                        parser.pos = start;
                        return jsmnerr_t.JSMN_ERROR_PART;
                    }
                    c = js[parser.pos];
                    switch (c)
                    {
                        case '\"':
                        case '/':
                        case '\\':
                        case 'b':
                        case 'f':
                        case 'r':
                        case 'n':
                        case 't':
                        case 'u':
                            {
                                break;
                            }
                        default:
                            {
                                parser.pos = start;
                                return jsmnerr_t.JSMN_ERROR_INVAL;
                            }
                    }
                }
                parser.pos++;
            }
            // The input ended before a closing quote.
            parser.pos = start;
            return jsmnerr_t.JSMN_ERROR_PART;
        }

        public int GetNumAllocatedTokens()
        {
            // Size of the stored list; after ParseTokenCount it is 0, because counting replaces
            // the list and stores nothing in it.
            return tokens.Count;
        }

        public int GetFoundTokenCount()
        {
            // Number of tokens seen by the last parse, including one that stopped part way;
            // GetToken bounds its index by this.
            return parser.toknext;
        }

        public jsmntok_t[] GetTokens()
        {
            // Returns a new array whose elements are the same token objects this instance holds.
            return tokens.ToArray();
        }

        //===================================
        //=== Function:      ParseTokenCount
        //=== Description:   scan the specified block to count the number
        //===                of tokens it contains
        //===

        public jsmnerr_t ParseTokenCount(string js_in, out int num_tokens_out)
        {
            jsmnerr_t err = jsmnerr_t.JSMN_SUCCESS;
            num_tokens_out = 0;
            Init();
            // Scan mode stores no tokens, does not match closers to their openers and skips the
            // final unclosed-container check, so a count can fail only on character rules, on the
            // brace and bracket counters or on a closer before any token.
            scan_only_mode = 1;
            err = _parse(1, js_in);
            scan_only_mode = 0;
            // Reported even when err is an error, in which case it counts the tokens allocated
            // before the failure; the post-increment has no effect because Init follows.
            num_tokens_out = parser.toknext++;
            // Leaves the instance reset with an empty list, so an earlier Parse result can no
            // longer be read through GetToken.
            Init();
            return err;
        }

        //===================================
        //=== Function:      Parse
        //=== Description:   parse the block of selected data
        //===

        public jsmnerr_t Parse(string js_in)
        {
            // Init has to come first because _parse continues from parser.pos and links new tokens
            // to toksuper.
            Init();
            return _parse(0, js_in);
        }

        //===================================
        //=== Function:      _parse
        //=== Description:   parse the block of data
        //===

        private jsmnerr_t _parse(int scan_only, string js_in)
        {
            jsmnerr_t r = jsmnerr_t.JSMN_SUCCESS;
            int i = 0;
            jsmntok_t token = null;
            // Depth and key state start over for each parse.
            _depthCurrent = 0;
            _nextIsKey = true;

            this.js = js_in;
            // The token list is replaced on every parse; Parse() and ParseTokenCount() call Init()
            // first, so an instance can parse one document after another.
            tokens = new List<jsmntok_t>();
            // Each pass handles the character at pos, and the pos++ at the bottom moves past it.
            while (parser.pos < js_in.Length)
            {
                char c;
                jsmntype_t type;

                c = js[parser.pos];
                switch (c)
                {
                    //===================================
                    //=== Process possible Segment/Entity
                    case '{':
                    case '[':
                        {
                            if (c == '{') _refCountCurlyOpen++;

                            token = alloc_token();
                            if (token == null) return jsmnerr_t.JSMN_ERROR_NOMEM;

                            if (c == '[') _refCountBracketOpen++;

                            // A nested container counts as a child of the enclosing one and
                            // records it as parent; size is only updated outside scan mode, where
                            // the list holds that parent.
                            if (parser.toksuper != -1)
                            {
                                if (scan_only == 0)
                                {
                                    tokens[parser.toksuper].size++;
                                }
                                token.parent = parser.toksuper;
                            }

                            token.type = (c == '{' ? jsmntype_t.JSMN_OBJECT : jsmntype_t.JSMN_ARRAY);
                            if (c == '{')
                            {
                                // Only objects raise the depth, so a key's depth tells how many
                                // objects enclose it, whatever arrays lie between.
                                _depthCurrent++;
                                _nextIsKey = true;
                            }
                            token.start = parser.pos;
                            // The new container becomes the parent of what follows; toknext - 1 is
                            // its index.
                            parser.toksuper = parser.toknext - 1;
                            break;
                        }
                    case '}':
                    case ']':
                        {
                            if (c == '}')
                            {
                                _refCountCurlyOpen--;
                                if (_refCountCurlyOpen == -1) return jsmnerr_t.JSMN_ERROR_PART;
                            }
                            type = (c == '}' ? jsmntype_t.JSMN_OBJECT : jsmntype_t.JSMN_ARRAY);
                            // A closer before any token has been allocated is invalid.
                            if (parser.toknext < 1)
                            {
                                return jsmnerr_t.JSMN_ERROR_INVAL;
                            }

                            if (c == ']')
                            {
                                _refCountBracketOpen--;
                                if (_refCountBracketOpen == -1) return jsmnerr_t.JSMN_ERROR_PART;
                            }

                            if (scan_only == 0)
                            {
                                // Walks from the newest token up the parent links to the nearest
                                // container still open; for [1,2] at ']' it starts at the token
                                // for 2, moves to its parent array and closes it.
                                token = tokens[parser.toknext - 1];
                                for (;;)
                                {
                                    if ((token.start != -1) && (token.end == -1))
                                    {
                                        // The nearest open container must be of the closer's kind,
                                        // so {"a":[1} fails with JSMN_ERROR_INVAL when the '}'
                                        // meets the open array.
                                        if (token.type != type)
                                        {
                                            return jsmnerr_t.JSMN_ERROR_INVAL;
                                        }
                                        // end is one past the closer, so the container's text
                                        // includes both brackets; toksuper moves back to the
                                        // container's parent.
                                        token.end = parser.pos + 1;
                                        parser.toksuper = token.parent;
                                        break;
                                    }
                                    // Reaching the top without finding an open container leaves
                                    // the closer unmatched, and the parse goes on.
                                    if (token.parent == -1)
                                    {
                                        break;
                                    }
                                    if (scan_only == 0) token = tokens[token.parent];
                                }
                            }
                            else
                            {
                                token = null;
                            }

                            // Leaving an object lowers the depth and expects a key next; ']'
                            // leaves both unchanged.
                            if ((c == '}') && (_depthCurrent > 0))
                            {
                                _depthCurrent--;
                                _nextIsKey = true;
                            }
                            break;
                        }
                    case '\"':
                        {
                            r = parse_string();
                            if (r < 0) return r;
                            // Keys and string values both add to the enclosing container's size.
                            if ((parser.toksuper != -1) && (scan_only == 0))
                            {
                                tokens[parser.toksuper].size++;
                            }
                            break;
                        }
                    //===================================
                    //=== Process Possible Key ID
                    case '\t':
                    // Whitespace and commas only separate tokens; where they appear is not
                    // checked.
                    case ' ':
                    case '\r':
                    case '\n':
                    case ':':
                    case ',':
                        {
                            // A ':' retypes the newest token when it is a string, making it the
                            // key just read, since whitespace adds no tokens; the count must
                            // exceed 1, so index 0 is never retyped, and in scan mode the empty
                            // list leaves this without effect.
                            if ((c == ':') && (_useKeyIdent201511))
                            {
                                if (tokens.Count > 1)
                                {
                                    jsmntype_t ptype = this.tokens[this.tokens.Count - 1].type;
                                    if (ptype == jsmntype_t.JSMN_STRING)
                                    {
                                        this.tokens[this.tokens.Count - 1].type = jsmntype_t.JSMN_KEY;
                                        _nextIsKey = false;
                                    }
                                }
                            }
                            break;
                        }
                    //===================================
                    //=== Process Primitive property values
                    case '-':
                    // Numbers and the literals true, false and null are recognised by their first
                    // character only; anything reaching the default case, such as '+' or a capital
                    // letter, is invalid.
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                    case 't':
                    case 'f':
                    case 'n':
                        {
                            r = parse_primitive();
                            if (r < 0) return r;
                            if ((parser.toksuper != -1) && (scan_only == 0))
                            {
                                tokens[parser.toksuper].size++;
                            }
                            break;
                        }
                    default:
                        {
                            return jsmnerr_t.JSMN_ERROR_INVAL;
                        }
                }
                parser.pos++;
            }
            if (scan_only == 0)
            {
                // After the input ends, any container with a start but no end is unclosed, so
                // {"a":1 gives JSMN_ERROR_PART; strings and primitives get both ends when they are
                // filled.
                for (i = parser.toknext - 1; i >= 0; i--)
                {
                    if ((tokens[i].start != -1) && (tokens[i].end == -1))
                    {
                        return jsmnerr_t.JSMN_ERROR_PART;
                    }
                }
            }
            return jsmnerr_t.JSMN_SUCCESS;
        }

        //===================================
        //=== Function:      GetToken
        //=== Description:   return the specified token
        //===

        public jsmntok_t GetToken(int index)
        {
            // Null for a negative index or one at or past the count of the last parse, so callers
            // test for null instead of catching an exception.
            if (index < 0) return null;
            if (index < GetFoundTokenCount()) return tokens[index];
            return null;
        }

        //===================================
        //=== Function:      GetTokenName
        //=== Description:   return the Token name for the requested token
        //===

        public jsmnerr_t GetTokenName(int index, out string buf_out)
        {
            buf_out = "";
            jsmntok_t tok = GetToken(index);
            // buf_out stays empty for an out-of-range index, which GetValue meets when it asks for
            // the token before an array at the top level.
            if (tok == null) return jsmnerr_t.JSMN_ERROR_IOOBOUNDS;
            // Uses end - start, as every token's end is exclusive; a string's or key's escape
            // sequences are expanded. GetValue and TryGetIntValue read values through this.
            buf_out = js.Substring(tok.start, tok.end - tok.start);
            // For an object or array the text is the raw JSON including its brackets, which is
            // what GetValue returns when a path names a container.
            if (tok.type == jsmntype_t.JSMN_STRING || tok.type == jsmntype_t.JSMN_KEY) buf_out = UnescapeString(buf_out);
            return jsmnerr_t.JSMN_SUCCESS;
        }

        //===================================
        //=== Function:      MakeSearchPath
        //=== Description:   split the "." separated path into an array of
        //===                path elements list we can use to test each
        //===                token relative to its depth is it is at that
        //===                depth in the object/array?
        //===

        public struct jsmn_find
        {
            /// <summary>
            /// name is one path segment and arr_index the element number from a trailing [n], or -1
            /// when the segment has none.
            /// </summary>
            public string name;
            public int arr_index;
        };

        private List<jsmn_find> MakeSearchPath(string inputPath)
        {
            List<jsmn_find> path = new List<jsmn_find>();
            // read[0]._id becomes {read, 0} then {_id, -1}; a path ending in '.' gives a last
            // segment with an empty name.
            string[] words = inputPath.Split('.');
            int openBracket = 0;
            int closeBracket = 0;
            jsmn_find f;

            foreach (string word in words)
            {
                f = new jsmn_find();
                f.arr_index = -1;
                openBracket = word.IndexOf("[");
                // Index 0 is excluded, so a segment starting with '[' is kept whole as its name;
                // any text after ']' is ignored.
                if (openBracket > 0)
                {
                    closeBracket = word.IndexOf("]");
                    // When the number does not parse, TryParse leaves arr_index at 0.
                    Int32.TryParse(word.Substring(openBracket + 1, closeBracket - openBracket - 1), out f.arr_index);
                    f.name = word.Substring(0, openBracket);
                }
                else
                {
                    f.name = word;
                }
                path.Add(f);
            }
            return path;
        }


        //===================================
        //=== Function:      hasKey
        //=== Description:   Determines if the specified key/property
        //===                is online in this specific JSON object
        //===                returns TRUE if the key/property is found
        //===

        public bool HasKey(string path)
        {
            jsmntok_t token;     // <- found token

            bool exists = false;
            // Only the exists flag matters here; with onlyCheckIfExists the returned list is
            // empty.
            GetValue(path, out token, false, true, out exists);
            return exists;
        }

        //===================================
        //=== Function:      GetKeys
        //=== Description:   return a list of all property/key names
        //===                at the specified level
        //===                return "" if not found
        //===

        public List<string> GetKeys(string path)
        {
            jsmntok_t token;     // <- found token

            bool exists = false;
            // Collects the names of keys whose parent is the token right after the matched key,
            // that is, the key names of an object value; the list is empty when the path is not
            // found or the value is not an object.
            List<string> keyNames = GetValue(path, out token, true, false, out exists);

            return keyNames;
        }


        //===================================
        //=== Function:      GetKeyCount
        //=== Description:   return a count of the number of properties/keys
        //===                available within the current object/array/
        //===                "named {} list" at the specified path,depth
        //===

        public int GetKeyCount(string path)
        {
            // Counts what GetKeys returns, so it is 0 for a missing path.
            return (GetKeys(path).Count);
        }

        //===================================
        //=== Function:      GetValue
        //=== Description:   return a JSON value by a "." seperated format
        //===                representation of its path tree.
        //===                return "" if not found
        //===                e.g. "names.set.user.misc.pop"
        //===                could return "'click'
        //===

        public string GetValue(string path)
        {
            jsmntok_t token;     // <- found token

            bool exists = false;

            // The first entry is "" when the path is not found, so a missing path and an empty
            // string value look alike here.
            return (GetValue(path, out token, false, false, out exists))[0];
        }

        //===================================
        //=== Function:      SmartUpdateStringValue
        //=== Description:   updates string if JSON "GetValue" finds the
        //===                specified node is available
        //===

        public bool SmartUpdateStringValue(string path, ref string current)
        {
            jsmntok_t token;     // <- found token
            bool exists = false;

            string s = (GetValue(path, out token, false, false, out exists))[0];
            // current is left as it was unless the path is found; a found empty string does
            // replace it.
            if (exists == false) return exists;
            current = s;
            return exists;
        }

        //===================================
        //=== Function:      SmartUpdateIntValue
        //=== Description:   updates integer if JSON "GetValue" finds the
        //===                specified node is available
        //===

        public bool SmartUpdateIntValue(string path, ref int current)
        {
            string s = current.ToString();
            int i = current;
            bool val = SmartUpdateStringValue(path, ref s);
            if (val == false) return val;
            // A found but empty or non-integer value returns false and leaves current unchanged;
            // spaces around the number are trimmed before parsing.
            if (string.IsNullOrEmpty(s)) return false;
            if (Int32.TryParse(s.Trim(), out i) == false) return false;
            current = i;
            return val;
        }

        //===================================
        //=== Function:      TryGetStringValue
        //=== Description:   attempt to return a string if available
        //===                - return a empty string if any exceptions happen
        //===

        public string TryGetStringValue(string name)
        {
            string text = "";
            // An exception from the path lookup is swallowed and gives "".
            try
            {
                text = GetValue(name);
                if (text == null) text = "";
            }
            catch (Exception) { }
            return text;
        }

        //===================================
        //=== Function:      TryGetIntValue
        //=== Description:   attempt to return an integer if available
        //===                - default to 'defvalue' if any exceptions happen
        //===

        public int TryGetIntValue(string path, int defvalue)
        {
            jsmntok_t token;     // <- found token
            bool exists = false;
            string jsn = "";
            int i = 0;

            try
            {
                jsn = (GetValue(path, out token, false, false, out exists))[0];

            }
            catch (Exception) { };    //all exceptions

            // Both {"n":7} and {"n":"7"} give 7, since string values come back without quotes;
            // true, 1.5 or a missing path give defvalue.
            if (string.IsNullOrEmpty(jsn)) return defvalue;
            if (Int32.TryParse(jsn.Trim(), out i) == false) return defvalue;
            return i;
        }

        //===================================
        //=== Function:      GetValue
        //=== Description:   return the contents of the specified JSON "path" parameters
        //===

        public List<string> GetValue(string path, out jsmntok_t token, bool getKeyListOnly, bool onlyCheckIfExists, out bool exists)
        {
            int i = 0;
            // Scans the list of the last Parse; after ParseTokenCount the list is empty and
            // nothing is found.
            int tokenMax = tokens.Count;
            int j = 0;
            int searchPathSize = 0;
            jsmntok_t tok = null;
            bool pathFound = false;
            string name = "";
            token = null;
            List<string> strArr = new List<string>();
            List<string> currentPath = new List<string>();
            bool stop = false;
            bool eof = false;
            List<jsmn_find> searchPath = null;

            // arr_index and currentPath hold, for each object level (token depth - 1), the element
            // number and key name of the path walked so far; 30 levels are prepared.
            int[] arr_index = new int[30];
            // -2 marks that no token has been seen yet; the first token sets it to its own level.
            int lastTokenDepth = -2;
            exists = false;

            // keyCount and keyDepth stay -1 until a key-list search matches; keyDepth then holds
            // the index whose child keys are collected.
            int keyCount = -1;
            int keyDepth = -1;
            // Set to the index of an array element object matched by a path ending in [n].
            int arrayObjDepth = -1;

            // build an array of the search path


            searchPath = MakeSearchPath(path);
            searchPathSize = searchPath.Count;


            // prepare the output array
            for (int k = 0; k < 30; k++)
            {
                currentPath.Add("");
                arr_index[k] = -1;
            }
            token = null;

            //== scan the token list for the requested path
            while ((i < tokenMax) && (j < searchPathSize) && (stop == false) && (eof == false) && (token == null))
            {
                tok = GetToken(i);
                GetTokenName(i, out name);

                // are we deeper in a future array element?
                // then obviously we should not be processing subsequent array entries
                if (pathFound)
                {
                    token = tok;
                    eof = true;
                }
                if (pathFound == false)
                {

                    // A key inside n objects has depth n and fills path slot n - 1; the root
                    // object gets -1 and fills no slot.
                    int searchDepth = tok.depth - 1;

                    if (lastTokenDepth == -2) lastTokenDepth = searchDepth;

                    // Meeting an array restarts element counting at its level; depth 0 is excluded
                    // because its slot would be -1.
                    if ((tok.type == jsmntype_t.JSMN_ARRAY) && (tok.depth > 0))
                    {
                        arr_index[searchDepth] = -1;
                        arr_index[searchDepth + 1] = -1;

                    }

                    bool insertCurrent = false;
                    // A key shallower than the previous token means objects were closed, so the
                    // index is cleared; in {"a":[{"k":1}],"b":2} the key b then has no element
                    // number and the path b[0] does not match it.
                    if ((tok.type == jsmntype_t.JSMN_KEY) && (searchDepth < lastTokenDepth) && (searchDepth >= 0))
                    {
                        arr_index[searchDepth] = -1;
                        arr_index[searchDepth + 1] = -1;
                    }

                    // if we are requesting only a list of key names then
                    // these sets would be what we are seeking to populate
                    if ((tok.type == jsmntype_t.JSMN_KEY) && (keyDepth >= 0) && (tok.parent == keyDepth))
                    {
                        strArr.Add(name);
                    }

                    // A token directly inside an array takes the array's name from the token just
                    // before the array, which is its key when the array is an object member; only
                    // object elements advance the count, so a[1] means the second object in a and
                    // primitive or string elements are not counted.
                    if ((tok.parent >= 0) && (tokens[tok.parent].type == jsmntype_t.JSMN_ARRAY))
                    {
                        if ((tok.type == jsmntype_t.JSMN_OBJECT) && (searchDepth >= 0))
                        {
                            arr_index[searchDepth]++;
                            arr_index[searchDepth + 1] = -1;
                        }
                        GetTokenName(tok.parent - 1, out name);   // array parent name
                        if (searchDepth >= 0) currentPath[searchDepth] = name;

                        insertCurrent = true;
                    }
                    else if (tok.type == jsmntype_t.JSMN_KEY)
                    {
                        if (searchDepth >= 0) currentPath[searchDepth] = name;
                        insertCurrent = true;
                    }

                    // is the path built so far the search path, as already prepared?
                    if ((tok.depth == searchPathSize))
                    {
                        if (insertCurrent == true)
                        {
                            string searchPathFull = "";
                            string currentPathFull = "";
                            foreach (jsmn_find f in searchPath)
                            {
                                if (searchPathFull.Length > 0) searchPathFull += ".";
                                searchPathFull += f.name;
                                if (f.arr_index >= 0) searchPathFull += "[" + f.arr_index + "]";
                            }


                            for (int x = 0; x < tok.depth; x++)
                            {
                                if (currentPathFull.Length > 0) currentPathFull += ".";
                                currentPathFull += currentPath[x];
                                if (arr_index[x] >= 0)
                                {
                                    currentPathFull += "[" + arr_index[x] + "]";
                                }
                            }

                            //== determine if we have hit an array with to find?
                            pathFound = true;
                            // Each level must have the same name and, where the segment gives [n],
                            // the same element number; for read[0]._id on {"read":[{"_id":5}]} the
                            // _id key has names read, _id and numbers 0, -1, so it matches.
                            for (int x = 0; (x < tok.depth) && (pathFound != false); x++)
                            {
                                if ((currentPath[x] != searchPath[x].name) ||
                                    ((searchPath[x].arr_index >= 0) && (arr_index[x] != searchPath[x].arr_index)))
                                {
                                    pathFound = false;
                                }
                            }
                            if (pathFound == true)
                            {
                                // For a key list the first match records where to collect and
                                // clears pathFound, so the scan goes on collecting keys.
                                if ((getKeyListOnly) && (keyCount < 0))
                                {
                                    keyCount = tok.depth + 1;
                                    keyDepth = i + 1;
                                    pathFound = false;
                                }
                                exists = true;
                            }
                            // A match ends the scan; i is still advanced below, so it then points
                            // at the token after the match.
                            stop = pathFound;
                            // handle array element test
                            if (searchPath[searchPath.Count - 1].arr_index >= 0)
                            {
                                if ((pathFound == true) && (tok.type == jsmntype_t.JSMN_OBJECT))
                                {
                                    token = tok;
                                    arrayObjDepth = i;
                                    eof = true;
                                }
                            }
                        }
                    }

                    lastTokenDepth = searchDepth;
                    i++;
                }
            }


            // Existence checks and key lists return the collected names, an empty list for an
            // existence check.
            if ((onlyCheckIfExists) || (getKeyListOnly))
            {
                return strArr;
            }
            else
            {

                string tmp = "";
                if (arrayObjDepth >= 0)
                {
                    GetTokenName(arrayObjDepth, out tmp);
                    strArr.Add(tmp);
                }
                else if (pathFound)
                {
                    // A key match returns the text of the token after the key, which is its value,
                    // and puts the key token in the out parameter; for read[0]._id that text is 5.
                    token = tok;
                    GetTokenName(i, out tmp);
                    strArr.Add(tmp);
                }

                // In value mode the list has at least one entry, so callers can index [0].
                if (strArr.Count == 0) strArr.Add("");
                return strArr;
            }
        }

        static public string OperToString(string oper)
        {

            // Maps the newline directives; null or any other value, "0" included, gives no text.
            switch (oper)
            {
                case "n": return "\n";
                case "rn": return "\r\n";
            };
            return "";
        }

        //===================================
        //=== Function:      AddTextField
        //=== Description:   add a text field to the string
        //===                - respecting "oper" option directives
        //===                  when applicable
        //=== Methods:
        //===                  "n" add newline
        //===                  "rn" add r/n newline
        //===                  "0" omit field if value is empty

        static public void AddTextField(bool isNotFirstItem, ref string s, string fieldname, string fieldvalue, string oper)
        {

            // The "0" directive drops the field only when the value is null or empty; otherwise it
            // acts like no directive.
            if ((oper != null) && (oper == "0") && (String.IsNullOrEmpty(fieldvalue))) return;

            // The separator comes before the newline, so AddTextField(true, ref s, "a", "x", "n")
            // appends a comma and space, a newline, then a space, "a": and "x" in quotes.
            if (isNotFirstItem) s += ", ";
            s += OperToString(oper);
            s += " \"" + fieldname + "\": ";
            // A null value is written as the bare JSON literal null.
            if (fieldvalue == null)
            {
                s += "null";
                return;
            }
            // A value starting with '{' is inserted as raw JSON without quotes; any other text is
            // quoted and escaped.
            if (fieldvalue.TrimStart().IndexOf("{") != 0)
            {
                s += "\"" + EscapeString(fieldvalue) + "\"";
                return;
            }
            s += (fieldvalue);
        }

        // writes text as the inside of a JSON string: quote, backslash and control characters
        // escaped
        static private string EscapeString(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == '\"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // expands the escape sequences of a JSON string's inside, the reverse of EscapeString
        static private string UnescapeString(string text)
        {
            // Text without a backslash is returned unchanged.
            if (text.IndexOf('\\') < 0) return text;
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A lone backslash at the very end is kept as it is.
                if (c == '\\' && i + 1 < text.Length)
                {
                    // Escapes with no mapping below, such as \", \\ and \/, keep the character
                    // after the backslash.
                    c = text[++i];
                    int code;
                    switch (c)
                    {
                        case 'b': c = '\b'; break;
                        case 'f': c = '\f'; break;
                        case 'n': c = '\n'; break;
                        case 'r': c = '\r'; break;
                        case 't': c = '\t'; break;
                        case 'u':
                            if (i + 4 < text.Length && Int32.TryParse(text.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out code))
                            {
                                c = (char)code;
                                i += 4;
                            }
                            break;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        //===================================
        //=== Function:      AddIntField
        //=== Description:   add a integer field to the string
        //===                - respecting "oper" option directives
        //===                  when applicable
        //=== Methods:
        //===                  "n" add newline
        //===                  "rn" add r/n newline


        static public void AddIntField(bool commaFirst, ref string s, string fieldname, int fieldvalue, string oper)
        {
            // Unlike AddTextField, the newline directive is used only together with the comma and
            // there is no "0" omission; the value is written unquoted.
            if (commaFirst)
            {
                s += ", ";
                switch (oper)
                {
                    case "n": s += "\n"; break;
                    case "rn": s += "\r\n"; break;
                }
            }
            s += " \"" + fieldname + "\": " + fieldvalue;
        }


        //===================================
        //=== Function:      PcDump
        //=== Description:   dump the contents of the C99 etc token
        //===                list using console/etc formatting
        //===


        public void PcDump()
        {
            int i;
            jsmntok_t token = null;
            string S = "";
            Console.WriteLine("  IDX   TYPE       START END   PAR  DEP  CONTENT");
            // Lists each token of the last parse with zero-padded offsets, parent and depth,
            // followed by its text from GetTokenName.
            for (i = 0; i < GetFoundTokenCount(); i++)
            {
                token = GetToken(i);
                GetTokenName(i, out S);
                Console.WriteLine("[ " + i.ToString("000") + " ] " + String.Format("{0,-11}", GetTokenTypeName((int)token.type)) + " " +
                                    token.start.ToString("000") + "  " +
                                    token.end.ToString("000") + "   " +
                                    token.parent.ToString("000") + "  " + token.depth.ToString("000") + "  " + S);
            }
        }



    }
}
