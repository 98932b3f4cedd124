/*
 * Three serializable classes with no fields, so an instance of any of them carries no data.
 */
using System;

[Serializable]
public class PELVALIXWheelsParticlesData
{
}

[Serializable]
public class PELVALIXWheelsBurnoutData
{
}

[Serializable]
public class PELVALIXWheelTiresSparkData
{
}
