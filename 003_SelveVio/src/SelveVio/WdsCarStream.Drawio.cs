using Ixdalin.DFA;
using Ixdalin.StaticLinq;
using Ixdalin.Tools;

namespace SelveVio
{
}
