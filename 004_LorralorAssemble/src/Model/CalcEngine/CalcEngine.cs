using System;
using System.Globalization;
using System.Collections.Generic;

namespace Lorralor.Assemble.Model.CalcEngine
{
    /// <summary>
    /// Represents an numeric expression that can be evaluated quickly.
    /// </summary>
    public class Expression : IComparable<Expression>
    {
        // members
        static CultureInfo _ci = CultureInfo.InvariantCulture;
        internal Token _term;

        // ** ctors
        internal Expression()
        {
            // This creates an identifier term with no value, and the base Evaluate throws for it.
            // VariableExpression and FunctionExpression get this term through their constructors
            // and must override Evaluate.
            _term = new Token(null, TokenId.Atom, TokenType.Identifier);
        }

        internal Expression(object value)
        {
            _term = new Token(value, TokenId.Atom, TokenType.Literal);
        }

        internal Expression(Token term)
        {
            _term = term;
        }

        // ** object model
        /// <summary>
        /// Evaluates this expression.
        /// </summary>
        /// <returns>The value of the expression.</returns>
        public virtual object Evaluate()
        {
            if (_term.Type != TokenType.Literal)
                throw new ArgumentException(ce.zs(1204834587));
            return _term.Value;
        }

        /// <summary>
        /// Optimizes this expression by replacing all constant terms with their evaluated value.
        /// </summary>
        /// <returns>The optimized expression.</returns>
        public virtual Expression Optimize()
        {
            return this;
        }

        // ** implicit casts (used to simplify code)
        public static implicit operator string(Expression x)
        {
            object v = x.Evaluate();
            // Null becomes the empty string instead of throwing.
            return v != null ? v.ToString() : string.Empty;
        }
        public static implicit operator double(Expression x)
        {
            object v = x.Evaluate();
            // True gives 1, false gives 0 and null gives 0. A DateTime becomes an OLE Automation
            // date, so 1900-01-01 gives 2.0. Other values convert with the invariant culture, so
            // "1.5" gives 1.5 on any device locale.
            if (v is double) return (double)v;
            if (v is bool) return ((bool)v) ? 1 : 0;
            if (v is DateTime) return ((DateTime)v).ToOADate();
            if (v == null) return 0;
            return (double)Convert.ChangeType(v, typeof(double), _ci);
        }
        public static implicit operator bool(Expression x)
        {
            object v = x.Evaluate();
            if (v is bool) return (bool)v;
            if (v == null) return false;
            if (v is double) return (((double)v) != 0 ? true : false);
            // Other types go through the double cast, which evaluates the expression a second
            // time. For example, "0" gives false and "2" gives true.
            return (((double)((double)x)) != 0 ? true : false);
        }
        public static implicit operator DateTime(Expression x)
        {
            object v = x.Evaluate();
            if (v is DateTime) return (DateTime)v;
            // A double is read as an OLE Automation date, so 2.0 gives 1900-01-01. This path also
            // evaluates the expression a second time.
            if (v is double) return DateTime.FromOADate((double)((double)x));
            return (DateTime)Convert.ChangeType(v, typeof(DateTime), _ci);
        }

        // ** IComparable<Expression> Members
        public int CompareTo(Expression other)
        {
            IComparable c = this.Evaluate() as IComparable;
            IComparable o = other.Evaluate() as IComparable;
            // Null values sort after all non-null ones, and two nulls compare equal.
            if (c == null && o == null) return 0;
            if (o == null) return -1;
            if (c == null) return +1;
            // The other value is converted to this value's type with the invariant culture. For
            // example, 5.0 compared with "5" converts "5" to 5.0 and returns 0. A conversion that
            // fails throws.
            if (c.GetType() != o.GetType())
                o = Convert.ChangeType(o, c.GetType(), CultureInfo.InvariantCulture) as IComparable;
            return c.CompareTo(o);
        }
    }

    /// <summary>
    /// Represents a function definition (including parameter count, parameter type, and the code that implements the function).
    /// </summary>
    public class FunctionDefinition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FunctionDefinition"/> class.
        /// </summary>
        /// <param name="parmMin">The parm min.</param>
        /// <param name="parmMax">The parm max.</param>
        /// <param name="function">The function.</param>
        public FunctionDefinition(int parmMin, int parmMax, CalcEngineFunction function)
        {
            // The parameter count bounds are only stored; nothing here checks them against an
            // argument list.
            ParmMin = parmMin;
            ParmMax = parmMax;
            Function = function;
        }

        /// <summary>
        /// The minimum parameter count.
        /// </summary>
        public int ParmMin;
        /// <summary>
        /// The maximum parameter count.
        /// </summary>
        public int ParmMax;
        /// <summary>
        /// The function implementation.
        /// </summary>
        public CalcEngineFunction Function;
    }

    /// <summary>
    /// Represents a call to a function with a list of parameters.
    /// </summary>
    public class FunctionExpression : Expression
    {
        // ** members
        FunctionDefinition _fnDef;
        List<Expression> _exprList;

        internal FunctionExpression() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="FunctionExpression"/> class.
        /// </summary>
        /// <param name="function">The function.</param>
        /// <param name="parms">The parms.</param>
        public FunctionExpression(FunctionDefinition function, List<Expression> parms)
        {
            _fnDef = function;
            _exprList = parms;
        }

        /// <summary>
        /// Gets the list of parameters used in this function call.
        /// </summary>
        public List<Expression> Params
        {
            get
            {
                return this._exprList;
            }
        }

        /// <summary>
        /// Evaluates the function.
        /// </summary>
        /// <returns></returns>
        public override object Evaluate()
        {
            return _fnDef.Function(_exprList);
        }

        /// <summary>
        /// Optimizes this expression by replacing all constant terms with their evaluated value.
        /// </summary>
        /// <returns>An optimized expression.</returns>
        public override Expression Optimize()
        {
            bool optimize = true;
            if (_exprList != null)
                for (int i = 0; i < _exprList.Count; i++)
                {
                    Expression optimized = _exprList[i].Optimize();
                    // Arguments are replaced in place, so the list given to the constructor, which
                    // Params also returns, holds the optimized versions.
                    _exprList[i] = optimized;
                    // A variable or function argument keeps the identifier term from the base
                    // constructor. So any argument that did not fold to a literal stops this call
                    // from folding.
                    if (optimized._term.Type != TokenType.Literal)
                        optimize = false;
                }
            // When all arguments are literals, or there are none at all, the function runs once
            // now and its result becomes a literal. A function whose result changes between calls
            // would be frozen at that value.
            if (optimize)
                return new Expression(Evaluate());
            else
                return this;
        }
    }
    /// <summary>
    /// Represents a reference to a variable in an <see cref="Expression"/>.
    /// </summary>
    public class VariableExpression : Expression
    {
        // ** members
        IDictionary<string, object> dct;
        string name;

        /// <summary>
        /// Initializes a new instance of the <see cref="VariableExpression"/> class.
        /// </summary>
        /// <param name="dct">The dictionary.</param>
        /// <param name="name">The name.</param>
        public VariableExpression(IDictionary<string, object> dct, string name)
        {
            this.dct = dct;
            this.name = name;
        }

        /// <summary>
        /// Gets the name of this variable.
        /// </summary>
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Gets the value of this variable.
        /// </summary>
        /// <returns></returns>
        public object GetValue()
        {
            // A missing name yields null here, while Evaluate indexes the dictionary directly and
            // throws KeyNotFoundException.
            return dct.ContainsKey(name) ? dct[name] : null;
        }

        /// <summary>
        /// Sets the value of this variable.
        /// </summary>
        /// <param name="value">The value.</param>
        public bool SetValue(double value)
        {
            // Only names already in the dictionary are updated; a missing name is not added, and
            // the method returns false. The dictionary is held by reference, so a new value is
            // seen by every expression built on it.
            if (dct.ContainsKey(name))
            {
                dct[name] = value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Evaluates this function.
        /// </summary>
        /// <returns>The value of this variable.</returns>
        public override object Evaluate()
        {
            return dct[name];
        }
    }
}
