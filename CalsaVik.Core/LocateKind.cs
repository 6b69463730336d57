/*
 * Tells whether a located party is a host or a viewer, as a single byte.
 */
namespace CalsaVik.Core;

public enum LocateKind : byte { Host = 0, Viewer = 1 }
