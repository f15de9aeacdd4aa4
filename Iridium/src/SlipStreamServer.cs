using System;

namespace Iridium {
  /// <summary>
  /// The remoting object that SlipStreamClientPlugin registers for other processes.
  /// </summary>
  public class SlipStreamServer : MarshalByRefObject {
  }
}
