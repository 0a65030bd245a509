// Stand-in for the repositories server's data: the collections that the tests and the example use, empty at each start.
module.exports = () => ({ TestEntity: [], Note: [] });
