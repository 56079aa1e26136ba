using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norvirex;
