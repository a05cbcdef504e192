using Ixdalin.DFA;
using Ixdalin.Tools;

namespace SelveVio
{
}
