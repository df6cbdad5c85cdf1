/*
 * Message-only exception that ConexaoProgress raises in place of each OdbcException.
 */
using System;

namespace Daldeno.Util
{
    public class ConexaoException : Exception
    {
        public ConexaoException(string mensagem) : base(mensagem)
        {
        }
    }
}
