define([], function () {
  return {
    "greeting": "Hello",
  };
});
