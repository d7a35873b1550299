using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lorralor.Assemble.Model.CalcEngine
{
    /// <summary>
    /// Parses a formula such as "(i1+i2)*2" into an <see cref="Expression"/>. Precedence: ^ (right
    /// associative) before unary +/- before * / before + -. Names are variables of
    /// <see cref="Variables"/> or, followed by "(", functions.
    /// </summary>
    public class CalcEngine
    {
        Dictionary<string, object> _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, FunctionDefinition> _fnTbl = new Dictionary<string, FunctionDefinition>(StringComparer.OrdinalIgnoreCase);
        string _expr;
        int _ptr;
        Token _token;

        public CalcEngine()
        {
            _fnTbl.Add("ABS", new FunctionDefinition(1, 1, p => Math.Abs((double)p[0])));
            _fnTbl.Add("SQRT", new FunctionDefinition(1, 1, p => Math.Sqrt((double)p[0])));
            _fnTbl.Add("ROUND", new FunctionDefinition(1, 2, p => Math.Round((double)p[0], p.Count > 1 ? (int)(double)p[1] : 0)));
            _fnTbl.Add("MIN", new FunctionDefinition(1, int.MaxValue, p => { double r = p[0]; foreach (Expression x in p) r = Math.Min(r, x); return r; }));
            _fnTbl.Add("MAX", new FunctionDefinition(1, int.MaxValue, p => { double r = p[0]; foreach (Expression x in p) r = Math.Max(r, x); return r; }));
        }

        /// <summary>
        /// Variable values by name; parsed expressions read them when evaluated.
        /// </summary>
        public Dictionary<string, object> Variables
        {
            get { return _vars; }
        }

        /// <summary>
        /// Parses a formula; throws on a syntax error, an unknown name or a wrong parameter count.
        /// </summary>
        public Expression Parse(string expression)
        {
            _expr = expression ?? string.Empty;
            _ptr = 0;
            GetToken();
            Expression x = ParseAddSub();
            if (_token.Type != TokenType.End)
                throw new ArgumentException("Syntax error at " + _ptr);
            return x.Optimize();
        }

        Expression ParseAddSub()
        {
            Expression x = ParseMulDiv();
            while (_token.Type == TokenType.AddSub)
            {
                Token t = _token;
                GetToken();
                x = new BinaryExpression(t, x, ParseMulDiv());
            }
            return x;
        }

        Expression ParseMulDiv()
        {
            Expression x = ParseUnary();
            while (_token.Type == TokenType.MulDiv)
            {
                Token t = _token;
                GetToken();
                x = new BinaryExpression(t, x, ParseUnary());
            }
            return x;
        }

        Expression ParseUnary()
        {
            if (_token.Type == TokenType.AddSub)
            {
                Token t = _token;
                GetToken();
                return new UnaryExpression(t, ParseUnary());
            }
            return ParsePower();
        }

        Expression ParsePower()
        {
            Expression x = ParseAtom();
            if (_token.Type == TokenType.Power)
            {
                Token t = _token;
                GetToken();
                x = new BinaryExpression(t, x, ParseUnary());
            }
            return x;
        }

        Expression ParseAtom()
        {
            Token t = _token;
            switch (t.Type)
            {
                case TokenType.Literal:
                    GetToken();
                    return new Expression(t);
                case TokenType.Identifier:
                    string name = (string)t.Value;
                    GetToken();
                    if (_token.Id != TokenId.Open)
                    {
                        if (!_vars.ContainsKey(name))
                            throw new ArgumentException("Unknown variable " + name);
                        return new VariableExpression(_vars, name);
                    }
                    FunctionDefinition fn;
                    if (!_fnTbl.TryGetValue(name, out fn))
                        throw new ArgumentException("Unknown function " + name);
                    List<Expression> parms = new List<Expression>();
                    GetToken();
                    while (_token.Id != TokenId.Close)
                    {
                        parms.Add(ParseAddSub());
                        if (_token.Id == TokenId.Comma)
                            GetToken();
                        else if (_token.Id != TokenId.Close)
                            throw new ArgumentException("Syntax error at " + _ptr);
                    }
                    GetToken();
                    if (parms.Count < fn.ParmMin || parms.Count > fn.ParmMax)
                        throw new ArgumentException("Wrong parameter count for " + name);
                    return new FunctionExpression(fn, parms);
                case TokenType.Group:
                    if (t.Id == TokenId.Open)
                    {
                        GetToken();
                        Expression x = ParseAddSub();
                        if (_token.Id != TokenId.Close)
                            throw new ArgumentException("Missing )");
                        GetToken();
                        return x;
                    }
                    break;
            }
            throw new ArgumentException("Syntax error at " + _ptr);
        }

        void GetToken()
        {
            while (_ptr < _expr.Length && char.IsWhiteSpace(_expr[_ptr]))
                _ptr++;
            if (_ptr >= _expr.Length)
            {
                _token = new Token(null, TokenId.End, TokenType.End);
                return;
            }
            char c = _expr[_ptr];
            switch (c)
            {
                case '+': _ptr++; _token = new Token(c, TokenId.Add, TokenType.AddSub); return;
                case '-': _ptr++; _token = new Token(c, TokenId.Sub, TokenType.AddSub); return;
                case '*': _ptr++; _token = new Token(c, TokenId.Mul, TokenType.MulDiv); return;
                case '/': _ptr++; _token = new Token(c, TokenId.Div, TokenType.MulDiv); return;
                case '^': _ptr++; _token = new Token(c, TokenId.Power, TokenType.Power); return;
                case '(': _ptr++; _token = new Token(c, TokenId.Open, TokenType.Group); return;
                case ')': _ptr++; _token = new Token(c, TokenId.Close, TokenType.Group); return;
                case ',': _ptr++; _token = new Token(c, TokenId.Comma, TokenType.Group); return;
            }
            int start = _ptr;
            if (char.IsDigit(c) || c == '.')
            {
                while (_ptr < _expr.Length && (char.IsDigit(_expr[_ptr]) || _expr[_ptr] == '.'))
                    _ptr++;
                if (_ptr < _expr.Length && (_expr[_ptr] == 'e' || _expr[_ptr] == 'E'))
                {
                    _ptr++;
                    if (_ptr < _expr.Length && (_expr[_ptr] == '+' || _expr[_ptr] == '-'))
                        _ptr++;
                    while (_ptr < _expr.Length && char.IsDigit(_expr[_ptr]))
                        _ptr++;
                }
                double d;
                if (!double.TryParse(_expr.Substring(start, _ptr - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    throw new ArgumentException("Invalid number at " + start);
                _token = new Token(d, TokenId.Atom, TokenType.Literal);
                return;
            }
            if (char.IsLetter(c) || c == '_')
            {
                while (_ptr < _expr.Length && (char.IsLetterOrDigit(_expr[_ptr]) || _expr[_ptr] == '_'))
                    _ptr++;
                _token = new Token(_expr.Substring(start, _ptr - start), TokenId.Atom, TokenType.Identifier);
                return;
            }
            throw new ArgumentException("Unexpected character " + c + " at " + start);
        }
    }

    /// <summary>
    /// Unary + or - applied to an expression.
    /// </summary>
    class UnaryExpression : Expression
    {
        Expression _expr;

        public UnaryExpression(Token tk, Expression expr) : base(tk)
        {
            _expr = expr;
        }

        public override object Evaluate()
        {
            return _term.Id == TokenId.Sub ? -(double)_expr : (double)_expr;
        }

        public override Expression Optimize()
        {
            _expr = _expr.Optimize();
            return _expr._term.Type == TokenType.Literal ? new Expression(Evaluate()) : this;
        }
    }

    /// <summary>
    /// Binary arithmetic operator applied to two expressions.
    /// </summary>
    class BinaryExpression : Expression
    {
        Expression _lft;
        Expression _rgt;

        public BinaryExpression(Token tk, Expression exprLeft, Expression exprRight) : base(tk)
        {
            _lft = exprLeft;
            _rgt = exprRight;
        }

        public override object Evaluate()
        {
            double l = _lft, r = _rgt;
            switch (_term.Id)
            {
                case TokenId.Add: return l + r;
                case TokenId.Sub: return l - r;
                case TokenId.Mul: return l * r;
                case TokenId.Div: return l / r;
                case TokenId.Power: return Math.Pow(l, r);
            }
            throw new ArgumentException("Bad operator " + _term.Value);
        }

        public override Expression Optimize()
        {
            _lft = _lft.Optimize();
            _rgt = _rgt.Optimize();
            return _lft._term.Type == TokenType.Literal && _rgt._term.Type == TokenType.Literal ? new Expression(Evaluate()) : this;
        }
    }
}
