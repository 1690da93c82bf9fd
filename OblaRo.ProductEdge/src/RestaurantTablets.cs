// RestaurantQrServices.cs imports this namespace; it holds no type of its own.
namespace OblaRo.Core.RestaurantTablets { }
