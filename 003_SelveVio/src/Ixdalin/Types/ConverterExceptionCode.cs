/*
 * Error codes for conversion failures in headers, versions, project codes, block descriptors and
 * DCP data.
 */
namespace Ixdalin.Types
{
  internal enum ConverterExceptionCode
  {
    InvalidHeader,
    InvalidVersion,
    InvalidProjectCode,
    InvalidBlockDescriptor,
    NoDcpInfo,
    BlockDescriptorMissing,
    InvalidDcpHeader,
    InvalidDcpVersion,
    InvalidDcpStructure,
  }
}
