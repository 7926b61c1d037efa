// Namespaces of the game that the mod's files name in a using directive and take nothing from.
namespace Brickshot { }
namespace BlockPhysics { }
namespace ShellFileDialogs { }
