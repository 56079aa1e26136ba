/*
 * Exception with no message or data of its own; only its type distinguishes it.
 */
using System;

namespace Norvirex;

public sealed class NotRecalled : Exception {
    public NotRecalled() { }
}
