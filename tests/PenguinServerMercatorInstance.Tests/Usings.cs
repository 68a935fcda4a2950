global using Xunit;
global using MercatorPenguinServer;
