/*
 * A sealed ArgumentException subtype whose only constructor forwards a message to its base.
 */
using System;

namespace SolraZo.Core
{
  public sealed class UndersizedOpeningException : ArgumentException
  {
    public UndersizedOpeningException(string message) : base(message)
    {
    }
  }
}
