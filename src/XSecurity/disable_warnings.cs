#pragma warning disable 108  // new keyword hiding
#pragma warning disable 114  // new keyword hiding
#pragma warning disable 109  // new keyword not required
#pragma warning disable 1591 // Missing comment error
