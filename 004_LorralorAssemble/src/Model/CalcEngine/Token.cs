namespace Lorralor.Assemble.Model.CalcEngine
{
    /// <summary>
    /// Kind of a token; the operator kinds also give the parser its precedence levels.
    /// </summary>
    internal enum TokenType
    {
        Literal,
        Identifier,
        AddSub,
        MulDiv,
        Power,
        Group,
        End
    }

    internal enum TokenId
    {
        Atom,
        Add,
        Sub,
        Mul,
        Div,
        Power,
        Open,
        Close,
        Comma,
        End
    }

    /// <summary>
    /// One token of a formula: a literal value, a name or an operator.
    /// </summary>
    internal class Token
    {
        public object Value;
        public TokenId Id;
        public TokenType Type;

        public Token(object value, TokenId id, TokenType type)
        {
            Value = value;
            Id = id;
            Type = type;
        }
    }
}
