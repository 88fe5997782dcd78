// Stand-in for the remote asset-library ("CMP") service, written for local development and tests.
using Cmp.StandIn;

CmpStandInApp.Create(args).Run();
